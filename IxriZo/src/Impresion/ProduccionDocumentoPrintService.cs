using System;
using System.Collections.Generic;
using Dx = DevExpress.XtraReports.UI;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraPrinting;
using IxriZo.Configuracion;
using IxriZo.Core.Impresion;
using IxriZo.Core.Produccion;
using IxriZo.Diagnostico;
using IxriZo.Helpers;
using IxriZo.Inventario;
using IxriZo.Produccion;
using IxriZo.Reportes;
using PrintCopies = IxriZo.Impresion.PrintCopiesHelper;

namespace IxriZo.Impresion
{
    /// <summary>
    /// Documento de producción: el producto terminado que entra y los insumos que salen, en hoja (carta o
    /// media carta) o en rollo. Se imprime, se muestra en vista previa o se guarda en PDF.
    /// <para>
    /// En rollo se arma sobre las líneas de <c>PapelProduccion</c>; en hoja, como reporte con una sección
    /// de producto terminado y otra de insumos, o con cada producto y sus insumos debajo.
    /// </para>
    /// </summary>
    public static class ProduccionDocumentoPrintService
    {
        private const string Id = "PRODUCCION";
        private const string Titulo = "Producción";

        /// <summary>
        /// Imprime el documento. <paramref name="separar"/> decide si cada producto va con sus insumos debajo
        /// (true) o si van en dos secciones, producto terminado e insumos (false). Si no se da, vale la opción
        /// guardada del documento.
        /// </summary>
        public static void Imprimir(IWin32Window owner, int idDocumento, bool? separar = null)
        {
            var det = Leer(owner, idDocumento, "imprimirlo");
            if (det is null) return;

            try
            {
                // This value is what both paths receive as their separar argument: true puts each
                // product with its inputs below it. It comes from the caller when given, otherwise
                // from the document's saved option.
                bool vistaPrevia = separar ?? OpcionesDocumento.InsumosPorProducto(Id);
                bool costos = CostosVisibles.Permitido();
                var formato = ImpresoraPorDocumento.PapelDe(Id);
                // Preview comes from the register's own setting on roll paper and from the copies
                // setting on sheets. OPOS is only considered when the paper is a thermal roll.
                var salida = SalidaImpresionUi.Resolver(owner, Id, formato, null,
                    formato.EsTermico ? SalidaImpresionUi.PreviaDeCaja(Id) : PrintCopies.SeraPrevia(Id),
                    formato.EsTermico && SalidaImpresionUi.ImpresoraEsOpos(), null, null, null);
                if (salida is null) return; // canceló, o no hay dónde imprimir.

                // The context is built before the print, so a document already in the print log
                // counts as a reprint. That lets the sheet and the text path mark it.
                var ctx = Contexto(det);
                string firmas = FirmasCapturadas();
                // The format returned by Resolver decides the path, not the one read above,
                // because the chosen output may carry a different paper.
                if (salida.Formato.EsTermico)
                    ImprimirRollo(owner, det, costos, vistaPrevia, salida, ctx, firmas);
                else
                    ImprimirHoja(det, costos, vistaPrevia, salida, ctx, firmas);
            }
            catch (Exception ex)
            {
                ErroresUi.Mostrar(owner, "ProduccionDocumentoPrintService.Imprimir",
                    "No se pudo imprimir el documento de producción " + det.Folio + ".", ex,
                    "IdDocumento=" + idDocumento);
            }
        }

        /// <summary>Muestra el documento en vista previa, sin imprimirlo.</summary>
        public static void VistaPrevia(IWin32Window owner, int idDocumento, bool? separar = null)
        {
            var det = Leer(owner, idDocumento, "verlo");
            if (det is null) return;
            try
            {
                // The report and the print tool are both disposed when the dialog closes. When
                // PreviaDePrueba is set, the tool goes to it instead of opening a window.
                using var reporte = ReporteDeHoja(det, separar);
                using var tool = new Dx.ReportPrintTool(reporte, false);
                if (PrintCopies.PreviaDePrueba is not null) PrintCopies.PreviaDePrueba(tool);
                else tool.ShowPreviewDialog();
            }
            catch (Exception ex)
            {
                ErroresUi.Mostrar(owner, "ProduccionDocumentoPrintService.VistaPrevia",
                    "No se pudo mostrar el documento de producción " + det.Folio + ".", ex,
                    "IdDocumento=" + idDocumento);
            }
        }

        /// <summary>Guarda un PDF del documento en la ruta que mandes; regresa false si falla.</summary>
        public static bool GuardarPdf(IWin32Window owner, int idDocumento, string ruta, bool? separar = null)
        {
            // A blank path throws before the document is read. It is the caller's error, not a
            // print failure, so it is not shown as a message.
            if (string.IsNullOrWhiteSpace(ruta)) throw new ArgumentException("Falta la ruta del PDF.", nameof(ruta));
            var det = Leer(owner, idDocumento, "guardarlo en PDF");
            if (det is null) return false;
            try
            {
                using var reporte = ReporteDeHoja(det, separar);
                // A bare file name has no directory part, so nothing is created and the PDF goes
                // to the current directory.
                var dir = Path.GetDirectoryName(ruta);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                reporte.ExportToPdf(ruta);
                return true;
            }
            catch (Exception ex)
            {
                ErroresUi.Mostrar(owner, "ProduccionDocumentoPrintService.GuardarPdf",
                    "No se pudo guardar el PDF del documento de producción " + det.Folio + ".", ex,
                    "IdDocumento=" + idDocumento + "; Ruta=" + ruta);
                return false;
            }
        }

        // -----------------------------------------------------------------------------------------
        //  Hoja (carta / media carta)
        // -----------------------------------------------------------------------------------------

        /// <summary>
        /// El documento como reporte de hoja, en carta y con el estilo de fábrica.
        /// </summary>
        public static Dx.XtraReport ConstruirReporte(DocumentoProduccionDetalle det, bool verCostos, bool separar)
            => ConstruirReporte(det, verCostos, separar, FormatoImpresion.DeFabrica(TipoFormatoImpresion.Carta), EstiloHoja.DeFabrica());

        internal static Dx.XtraReport ConstruirReporte(
            DocumentoProduccionDetalle det, bool verCostos, bool separar, FormatoImpresion formato, EstiloHoja estilo)
        {
            // The public overload always passes letter paper and the default style. Only internal
            // callers can pass a roll format, and that is rejected below.
            ArgumentNullException.ThrowIfNull(det);
            ArgumentNullException.ThrowIfNull(formato);
            ArgumentNullException.ThrowIfNull(estilo);
            if (formato.EsTermico)
                throw new ArgumentException("La hoja se arma en carta o media carta; el rollo sale por " + nameof(PapelRollo) + ".", nameof(formato));
            return new Hoja(det, verCostos, separar, formato, estilo).Armar();
        }

        // -----------------------------------------------------------------------------------------
        //  Rollo 80 / 58 — texto a ancho fijo
        // -----------------------------------------------------------------------------------------

        /// <summary>Las líneas del documento en rollo, ya en el ancho de la impresora.</summary>
        internal static IReadOnlyList<string> PapelRollo(
            DocumentoProduccionDetalle det, bool verCostos, bool separar, int columnas)
            => PapelRollo(det, verCostos, separar, columnas, Array.Empty<string>(), "Elaboró|Recibió");

        /// <summary>
        /// El documento en el papel de la caja, con sus firmas al pie y arriba los datos del negocio. El
        /// reporte del rollo usa <see cref="DatosRollo"/>.
        /// </summary>
        private static IReadOnlyList<string> PapelRollo(
            DocumentoProduccionDetalle det, bool verCostos, bool separar, int columnas,
            IReadOnlyList<string> encabezado, string firmas)
            => PapelProduccion.Armar(DatosRollo(det, verCostos, separar, columnas, encabezado, firmas));

        /// <summary>
        /// El mismo documento del rollo, pero como reporte, para las impresoras gráficas de 80 / 58 mm.
        /// </summary>
        internal static Dx.XtraReport ReporteRollo(
            DocumentoProduccionDetalle det, bool verCostos, bool separar, FormatoImpresion formato, PapelEstructuradoReport.Estilo estilo, string firmas)
        {
            if (formato is null) throw new ArgumentNullException(nameof(formato));
            if (!formato.EsTermico)
                throw new ArgumentException("El rollo se arma en 80 o 58 mm; la hoja sale por " + nameof(ConstruirReporte) + ".", nameof(formato));

            // The roll report never carries the business header; only the text path adds it
            // through EncabezadoRollo.
            var doc = PapelProduccion.Estructurado(DatosRollo(det, verCostos, separar, formato.Columnas, Array.Empty<string>(), firmas));
            return PapelEstructuradoReport.Crear(doc, formato, estilo, "Produccion_" + det.Folio);
        }

        private static DatosPapelProduccion DatosRollo(
            DocumentoProduccionDetalle det, bool verCostos, bool separar, int columnas,
            IReadOnlyList<string> encabezado, string firmas)
        {
            if (det is null) throw new ArgumentNullException(nameof(det));
            // Every text field is turned from null into an empty string, so the roll layout never
            // receives null. Products is passed through as it is.
            return new DatosPapelProduccion
            {
                Encabezado = encabezado,
                Folio = det.Folio,
                FechaHora = FormatoFechaDocumento.FechaHora(det.Fecha),
                Tienda = det.Tienda ?? string.Empty,
                Caja = det.Caja ?? string.Empty,
                AlmacenInsumos = det.AlmacenInsumos ?? string.Empty,
                AlmacenPT = det.AlmacenPT ?? string.Empty,
                Elaboro = det.Elaboro ?? string.Empty,
                Observaciones = det.Observaciones ?? string.Empty,
                Productos = det.Productos,
                Separar = separar,
                VerCostos = verCostos,
                Cancelado = det.Cancelado,
                MotivoCancelacion = det.MotivoCancelacion ?? string.Empty,
                Columnas = columnas,
                Firmas = firmas,
            };
        }

        // -----------------------------------------------------------------------------------------
        //  Pasos compartidos
        // -----------------------------------------------------------------------------------------

        private static DocumentoProduccionDetalle? Leer(IWin32Window owner, int idDocumento, string para)
        {
            // On failure the error is shown here and null is returned. Every caller stops on null
            // without showing a second message.
            try { return DocumentoProduccionService.ObtenerDetalle(idDocumento); }
            catch (Exception ex)
            {
                ErroresUi.Mostrar(owner, "ProduccionDocumentoPrintService.Leer",
                    "No se pudo leer el documento de producción para " + para + ".", ex,
                    "IdDocumento=" + idDocumento);
                return null;
            }
        }

        /// <summary>
        /// Lo que distingue la impresión: si es una reimpresión, el aviso obligatorio y, si el documento está
        /// cancelado, el aviso de cancelación.
        /// </summary>
        internal static ContextoImpresion Contexto(DocumentoProduccionDetalle det)
            => new()
            {
                EsReimpresion = BitacoraImpresionService.VecesImpreso(Id, det.Folio, null, true) > 0,
                AvisoObligatorio = true,
                AvisoExtra = det.Cancelado ? "DOCUMENTO CANCELADO" : null,
            };

        /// <summary>Las firmas configuradas para el documento; sin configuración, las de siempre.</summary>
        private static string FirmasCapturadas()
            => FirmasDocumento.Resolver(new ConfigService().Get("PROD_DOC_FIRMAS"), "Elaboró|Recibió");

        /// <summary>
        /// El reporte del documento para los dos caminos que solo lo miran: la vista previa y el PDF, con las
        /// opciones guardadas del documento.
        /// </summary>
        private static Dx.XtraReport ReporteDeHoja(DocumentoProduccionDetalle det, bool? separar)
        {
            var formato = ImpresoraPorDocumento.PapelDe(Id);
            // Si el documento se imprime en rollo, la vista previa y el PDF salen en carta.
            if (formato.EsTermico) formato = FormatoImpresion.De(TipoFormatoImpresion.Carta);
            // Preview and PDF read cost permission and the separation option at call time, the
            // same as Imprimir does.
            var reporte = ConstruirReporte(det, CostosVisibles.Permitido(), separar ?? OpcionesDocumento.InsumosPorProducto(Id), formato, EstiloHoja.DeLaCaja(FirmasCapturadas()));
            OpcionesDocumento.Aplicar(reporte, Id, Contexto(det));
            return reporte;
        }

        /// <summary>Imprime el documento en hoja, copias y todo, o cae a la previa.</summary>
        private static void ImprimirHoja(
            DocumentoProduccionDetalle det, bool verCostos, bool separar, SalidaImpresion salida, ContextoImpresion ctx, string firmas)
        {
            using var reporte = ConstruirReporte(det, verCostos, separar, salida.Formato, EstiloHoja.DeLaCaja(firmas));
            OpcionesDocumento.Aplicar(reporte, Id, ctx);
            using var tool = new Dx.ReportPrintTool(reporte, false);
            var registro = new RegistroImpresion(Id, det.Folio);
            // When no printer is available, the same tool and log entry go to the preview instead,
            // so the print is still logged from there.
            if (!PrintCopies.ImprimirSiHayImpresora(tool, salida, Id, registro))
                PrintCopies.Previa(tool, Id, registro, false);
        }

        // -----------------------------------------------------------------------------------------

        /// <summary>
        /// La copia en rollo: en impresora gráfica sale como reporte; si no, como texto al ancho de la
        /// impresora y en las copias pedidas. Si OPOS falla, cae al reporte o al driver de Windows.
        /// </summary>
        private static void ImprimirRollo(
            IWin32Window owner, DocumentoProduccionDetalle det, bool verCostos, bool separar, SalidaImpresion salida, ContextoImpresion ctx, string firmas)
        {
            int cols = salida.Formato.Columnas;
            // With no printer resolved, the roll ticket printer is used, so the graphic and text
            // checks below always have a name to test.
            string impresora = salida.Hay ? salida.Impresora : ImpresoraPorDocumento.DelTicketEnRollo();
            bool previa = SalidaImpresionUi.PreviaDeCaja(Id);
            string titulo = Titulo + " " + det.Folio;
            var registro = new RegistroImpresion(Id, det.Folio);

            // Impresora gráfica de rollo: el mismo documento, como reporte.
            if (SalidaGrafica.EsGrafico(salida.Formato, impresora))
            {
                ImprimirRolloGrafico(owner, det, verCostos, separar, salida, impresora, registro, ctx, firmas, previa);
                return;
            }

            // En texto, el documento lleva arriba el encabezado del negocio.
            var lineas = PapelRollo(det, verCostos, separar, cols, EncabezadoRollo(cols), firmas);

            // El camino de texto de la impresora: el modo, su opción y el nombre con que se le envía.
            var (modo, bandera, nombre) = SalidaGrafica.CaminoTexto(impresora);
            // The product signature lines are made at the same column count as the document and
            // replace the ones in the document options.
            var opc = OpcionesDocumento.ParaTexto(Id, ctx) with { Firma = FirmaProducto.Lineas(VersionImpresa.Actual, cols, true) };
            var r = ResultadoTexto.Fallo;
            string aviso;
            r = SalidaTexto.Imprimir(owner, modo, lineas, opc, cols, nombre,
                salida.Copias, previa, titulo, out aviso, null, null, null, bandera);
            // Only an OPOS failure gets a second attempt. A failure through the Windows driver
            // goes straight to the warning below.
            if (r == ResultadoTexto.Fallo && modo == ModoImpresora.Opos)
            {
                AppLogger.Warn("[ProduccionDocumentoPrintService] OPOS: " + aviso);
                // If the driver can draw, the graphic report goes out without preview, because the
                // user already asked to print. Only a text-only driver retries as text.
                if (!SalidaGrafica.DriverSoloTexto(impresora))
                {
                    ImprimirRolloGrafico(owner, det, verCostos, separar, salida, impresora, registro, ctx, firmas, previa: false);
                    return;
                }
                modo = ModoImpresora.Windows;
                nombre = SalidaGrafica.ImpresoraDeWindows(impresora);
                // The retry always prints with preview off and with the text flag set, whatever
                // the first attempt used.
                r = SalidaTexto.Imprimir(owner, modo, lineas, opc, cols, nombre,
                    salida.Copias, false, titulo, out aviso, null, null, null, true);
            }

            // The print is logged only on success. For OPOS no printer name is stored, because the
            // name used there is not a Windows printer. Any result other than success or failure,
            // such as a cancelled preview, shows nothing.
            if (r == ResultadoTexto.Impreso)
                BitacoraImpresionService.Registrar(registro, modo == ModoImpresora.Opos ? null : nombre, salida.Copias, false);
            else if (r == ResultadoTexto.Fallo)
                XtraMessageBox.Show(owner, "No se pudo imprimir el documento de producción " + det.Folio + ": " + aviso,
                    Titulo, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        /// <summary>El mismo documento del rollo, pero como reporte, en la impresora gráfica.</summary>
        private static void ImprimirRolloGrafico(
            IWin32Window owner, DocumentoProduccionDetalle det, bool verCostos, bool separar, SalidaImpresion salida,
            string impresora, RegistroImpresion registro, ContextoImpresion ctx, string firmas, bool previa)
        {
            try
            {
                // The report is built inside the try, so a build failure is reported the same way
                // as a print failure.
                SalidaGrafica.Imprimir(ReporteRollo(det, verCostos, separar, salida.Formato,
                    PapelEstructuradoReport.Estilo.DeLaCaja(salida.Formato), firmas), salida, impresora, Id, registro, ctx, previa);
            }
            catch (Exception ex)
            {
                // El documento ya quedó guardado: la falla de papel se reporta, no borra nada.
                ErroresUi.Mostrar(owner, "ProduccionDocumentoPrintService.RolloConDiseno",
                    "No se pudo imprimir el documento de producción " + det.Folio + ". El documento ya está guardado: se puede reimprimir.", ex,
                    "IdDocumento=" + det.IdDocumento + "; Impresora=" + impresora);
            }
        }

        /// <summary>El encabezado del negocio, a las columnas de la impresora; si no está, sale sin él.</summary>
        private static IReadOnlyList<string> EncabezadoRollo(int cols)
        {
            try
            {
                // Any failure reading the business identity leaves the roll without a header
                // instead of stopping the print.
                var emisor = TicketPrintService.EmisorParaTicket(new EmpresaIdentidad(), null, null);
                var e = EncabezadoTicket.Componer(emisor, cols);
                // Only the text of each header line is kept. The roll layout does its own
                // formatting.
                return e.Select(x => x.Texto).ToList();
            }
            catch (Exception ex)
            {
                AppLogger.Error("[ProduccionDocumentoPrintService] No se pudo leer la identidad del negocio; el documento sale sin encabezado.", ex);
                return Array.Empty<string>();
            }
        }

        /// <summary>
        /// Cómo se ve la hoja: la configuración de reportes, el logo, las firmas, el membrete y el pie.
        /// </summary>
        internal sealed record EstiloHoja(ReporteConfig Cfg, Image? Logo, string Firmas, string MembreteNombre, string MembreteDatos, string Pie)
        {
            /// <summary>El estilo neutro: sin logo, membrete ni pie, con las firmas de siempre.</summary>
            public static EstiloHoja DeFabrica()
                => new(new ReporteConfig(), null, "Elaboró|Recibió", string.Empty, string.Empty, string.Empty);

            /// <summary>El estilo configurado en esta caja.</summary>
            public static EstiloHoja DeLaCaja(string firmas)
            {
                var cfg = ReporteConfig.Cargar();
                var m = EstiloImpreso.LeerMembrete(cfg);
                // Parts that are empty are dropped before joining, so a missing RFC or contact
                // never leaves a dangling separator. With both empty the line is empty and the
                // header skips it.
                string datos = string.Join("  ·  ",
                    new[] { m.Rfc.Length > 0 ? "RFC: " + m.Rfc : string.Empty, m.Contacto }.Where(x => x.Length > 0));
                return new(cfg, EstiloImpreso.Logo(), firmas ?? string.Empty, m.Nombre, datos, EstiloImpreso.TextoPie(cfg, "Impreso"));
            }
        }

        /// <summary>
        /// El armado de la hoja. El lienzo y el <see cref="_g"/> con que se miden las palabras se liberan al
        /// terminar <see cref="Armar"/>. Las medidas se escalan del ancho de carta al ancho útil de la hoja.
        /// </summary>
        private sealed class Hoja
        {
            /// <summary>
            /// Every fixed size in this class is designed for a letter width of 770 hundredths of
            /// an inch and is scaled by _k. Examples are the logo width, the indent and the page
            /// number box.
            /// </summary>
            private const float AnchoCarta = 770f;
            private const float Sangria = 22f;
            /// <summary>
            /// Index 1 is the name column (Producto or Insumo) in every column set. Cost columns
            /// always come after it, so hiding them never moves it.
            /// </summary>
            private const int ColumnaTexto = 1;
            /// <summary>
            /// Added to the widest word so the text clears the cell padding of 3 on each side.
            /// </summary>
            private const float Holgura = 10f;

            /// <summary>
            /// The bitmap exists only to get a Graphics for measuring text. Its size does not
            /// matter.
            /// </summary>
            private readonly Bitmap _lienzo = new(1, 1); // Lienzo para medir: no dibuja nada.
            private readonly DocumentoProduccionDetalle _det;
            private readonly bool _costos;
            private readonly bool _separar;

            private readonly FormatoImpresion _formato;
            private readonly EstiloHoja _estilo;
            private readonly string _familia;
            private readonly float _util;
            private readonly float _k;
            private readonly float _pt;
            private readonly Graphics _g;

            public Hoja(DocumentoProduccionDetalle det, bool costos, bool separar, FormatoImpresion formato, EstiloHoja estilo)
            {
                _det = det;
                _costos = costos;
                _separar = separar;
                _formato = formato;
                _estilo = estilo;
                _familia = EstiloImpreso.Familia(estilo.Cfg, "Tahoma");
                _util = formato.Util;
                // Example: a useful width of 770 gives _k = 1 and 8.5 pt text. A useful width of
                // 580 gives _k ≈ 0.75, below 0.8, so text drops to 7.5 pt and the titles to 12 and
                // 10 pt.
                _k = _util / AnchoCarta;
                _pt = _k < 0.8f ? 7.5f : 8.5f;
                _g = Graphics.FromImage(_lienzo);
                // Measuring in inches and multiplying by 100 gives hundredths of an inch, the same
                // unit as the band and cell sizes.
                _g.PageUnit = GraphicsUnit.Inch;
            }

            public Dx.XtraReport Armar()
            {
                // The measuring Graphics and bitmap are freed even when building the report
                // throws. The report keeps no reference to them.
                try { return ArmarReporte(); }
                finally
                {
                    _g.Dispose();      // Pincel para medir.
                    _lienzo.Dispose(); // Lienzo para medir.
                }
            }

            private Dx.XtraReport ArmarReporte()
            {
                var report = new Dx.XtraReport { DisplayName = "Produccion_" + _det.Folio };
                report.Name = "ProduccionDocumentoReport";
                // El papel, la orientación y los márgenes laterales los da el formato.
                report.PaperKind = _formato.PaperKind;
                report.Landscape = _formato.Landscape;
                // Only the top and bottom margins are fixed, at 30, to match the TopMargin and
                // BottomMargin bands.
                report.Margins = new Margins(_formato.MargenIzquierdo, _formato.MargenDerecho, 30, 30);
                // La vista previa no pide parámetros.
                report.RequestParameters = false;
                report.Font = FuenteDx(_pt);
                // The band heights here are starting values. The header and the document footer
                // grow to their content later.
                var band = new Dx.ReportHeaderBand { HeightF = 10f };
                var footer = new Dx.PageFooterBand { HeightF = 20f };
                var pieDoc = new Dx.ReportFooterBand { HeightF = 10f };
                report.Bands.AddRange(new Dx.Band[]
                {
                    new Dx.TopMarginBand { HeightF = 30f },
                    band,
                    new Dx.DetailBand { HeightF = 0f },
                    footer,
                    pieDoc,
                    new Dx.BottomMarginBand { HeightF = 30f },
                });

                Encabezado(report, band);
                if (_separar)
                    report.Bands.Add(Separado());
                else
                {
                    report.Bands.Add(Seccion("PRODUCTO TERMINADO", "Entra al almacén de producto terminado.", ColsProducto, DatosProductos(), nivel: 0));
                    // Inputs are merged across all products for the inputs section. When there are
                    // none, the section is left out completely.
                    var insumos = DocumentoProduccion.Concentrar(_det.Productos);
                    if (insumos.Count > 0)
                        report.Bands.Add(Seccion("INSUMOS", "Salen del almacén de insumos, sumados.", ColsInsumo, DatosInsumos(insumos), nivel: 1));
                }
                PieDelDocumento(pieDoc);
                PieDePagina(footer);
                // The watermark text is passed only for cancelled documents. Otherwise null is
                // passed.
                EstiloImpreso.AplicarMarcaAgua(report, _estilo.Cfg, _det.Cancelado ? "CANCELADO" : null);
                // This runs after all bands exist, so whatever it adds sees the finished report.
                FirmaReporte.Asegurar(report);
                return report;
            }

            // --- Encabezado -----------------------------------------------------------------

            private void Encabezado(Dx.XtraReport report, Dx.ReportHeaderBand banda)
            {
                float logoAlto = 0f;
                var logo = _estilo.Logo;
                if (logo is not null)
                {
                    banda.Controls.Add(new Dx.XRPictureBox
                    {
                        Name = "picLogo",
                        ImageSource = new DevExpress.XtraPrinting.Drawing.ImageSource(logo),
                        Sizing = DevExpress.XtraPrinting.ImageSizeMode.ZoomImage,
                        BoundsF = new RectangleF(0, 0, E(160f), 56f),
                    });
                    // The picture box only holds the image, so the logo is disposed together with
                    // the report.
                    report.Disposed += (_, _) => logo.Dispose();
                    // 60 leaves 4 below the 56-high logo before the table starts. Without a logo
                    // the table starts at 0.
                    logoAlto = 60f;
                }

                var ink = _estilo.Cfg.ColorCabeceraFondo;
                var t = new Dx.XRTable { Name = "tblEncabezado", LocationF = new PointF(0, logoAlto), WidthF = _util };
                t.BeginInit();
                // El membrete del tema de reportes: nombre y datos del negocio.
                if (_estilo.MembreteNombre.Trim().Length > 0)
                    Fila(t, 20f, Celda(_estilo.MembreteNombre.Trim(), _util, _pt + 2.5f, true, null, TextAlignment.MiddleLeft));
                if (_estilo.MembreteDatos.Trim().Length > 0)
                    Fila(t, 14f, Celda(_estilo.MembreteDatos.Trim(), _util, _pt - 1f, false, EstiloImpreso.Tenue, TextAlignment.MiddleLeft));
                // Title and folio split the width 55/45, so long folios get almost half the row.
                var titulo = Celda("PRODUCCIÓN", _util * 0.55f, _k < 0.8f ? 12f : 14f, true, ink, TextAlignment.MiddleLeft);
                var folio = Celda(_det.Folio, _util * 0.45f, _k < 0.8f ? 10f : 12f, true, ink, TextAlignment.MiddleRight);
                Fila(t, 26f, titulo, folio);
                if (_det.Cancelado)
                {
                    // Cancellation is shown both here and as the watermark, so it appears on the
                    // first page even when the watermark is not printed.
                    var (cf, ct) = ColorSemantico.Suave(ColorSemantico.Malo);
                    var marca = Celda("DOCUMENTO CANCELADO", _util, _pt + 2f, true, ct, TextAlignment.MiddleCenter);
                    marca.BackColor = cf;
                    Fila(t, 20f, marca);
                    string motivo = (_det.MotivoCancelacion ?? string.Empty).Trim();
                    if (motivo.Length > 0)
                    {
                        var m = Celda("Motivo: " + motivo, _util, _pt, false, ct, TextAlignment.MiddleCenter);
                        m.BackColor = cf;
                        Fila(t, 16f, m);
                    }
                }

                // Two label/value pairs per row: 17% + 33% + 17% + 33% = 100% of the useful width.
                float wEtq = _util * 0.17f;
                float wVal = _util * 0.33f;
                // An empty row gives 6 of space between the title block and the data pairs.
                Fila(t, 6f, Celda(string.Empty, _util, _pt));
                void Par(string e1, string v1, string e2, string v2)
                {
                    Fila(t, 16f,
                         Celda(e1, wEtq, _pt, true, EstiloImpreso.Tenue),
                         Celda((v1 ?? string.Empty).Trim(), wVal, _pt),
                         Celda(e2, wEtq, _pt, true, EstiloImpreso.Tenue),
                         Celda((v2 ?? string.Empty).Trim(), wVal, _pt));
                }
                Par("Fecha:", FormatoFechaDocumento.FechaHora(_det.Fecha), "Elaboró:", _det.Elaboro);
                Par("Tienda:", _det.Tienda, "Caja:", _det.Caja);
                Par("Insumos salen de:", _det.AlmacenInsumos, "Producto entra a:", _det.AlmacenPT);
                // In separated mode there is no section title band, so the common title goes here
                // at the end of the header.
                if (_separar)
                {
                    Fila(t, 8f, Celda(string.Empty, _util, _pt));
                    var tit = Celda("PRODUCTO TERMINADO E INSUMOS", _util, _pt + 1.5f, true, ink, TextAlignment.MiddleLeft);
                    tit.Borders = BorderSide.Bottom;
                    tit.BorderColor = EstiloImpreso.Raya;
                    Fila(t, 20f, tit);
                }

                t.EndInit();
                // The table's height is the sum of its row heights, because rows are only added
                // between BeginInit and EndInit. The band then takes the logo, the table and a
                // margin of 6.
                t.HeightF = t.Rows.Cast<Dx.XRTableRow>().Sum(r => r.HeightF);
                banda.Controls.Add(t);
                banda.HeightF = logoAlto + t.HeightF + 6f;
            }

            // --- Secciones ------------------------------------------------------------------

            private sealed record Col(string Titulo, float Peso, bool Derecha = false, bool Costo = false);

            /// <summary>Las columnas que se ven: las de costo, solo si se permiten los costos.</summary>
            private Col[] Visibles(Col[] cols) => cols.Where(c => _costos || !c.Costo).ToArray();

            /// <summary>
            /// Reparte el ancho por peso, sin dejar ninguna columna más angosta que su palabra más ancha; la
            /// columna del texto se queda con lo que sobra.
            /// </summary>
            private float[] Repartir(Col[] cols, float ancho, Func<int, IEnumerable<string>> valores, bool valoresEnNegrita)
            {
                // Weights are relative, so any total works. The three column sets sum to 770 only
                // by design.
                float suma = cols.Sum(c => c.Peso);
                var anchos = new float[cols.Length];
                for (int i = 0; i < cols.Length; i++)
                {
                    // The text column is skipped here. Its width is whatever the others leave, set
                    // at the end.
                    if (i == ColumnaTexto)
                        continue; // La de Producto e Insumo se queda al último con el resto de la fila.

                    // A column is never narrower than the widest single word of its title (in
                    // bold) or of its values, plus Holgura. Wrapping can then only break between
                    // words.
                    float minimo = Math.Max(
                        PalabraMasAncha(cols[i].Titulo, PtTitulo, negrita: true),
                        valores(i).Select(v => PalabraMasAncha(v, _pt, valoresEnNegrita)).DefaultIfEmpty(0f).Max()) + Holgura;
                    // Rounded up to whole units. Example: weight 90 of 770 on a width of 580 gives
                    // about 67.8; if "Cantidad" in bold measures 45, the minimum is 55, so the
                    // column gets 68.
                    anchos[i] = (float)Math.Ceiling(Math.Max(cols[i].Peso / suma * ancho, minimo));
                }
                // Si a la columna del texto le queda menos de la quinta parte, las demás se encogen en proporción.
                float descolgado = anchos.Sum();
                float minimoDos = ancho * 0.2f;
                // Example: on 580 the text column must keep at least 116. If the other columns add
                // up to 500, the scale is (580 - 116) / 500 = 0.928. Each width is floored, so the
                // text column ends up with at least 116.
                if (ancho - descolgado < minimoDos)
                {
                    // When the shrink applies, the word minimums stop holding, so a very narrow
                    // sheet can split words.
                    float escala = (ancho - minimoDos) / descolgado;
                    for (int i = 0; i < anchos.Length; i++)
                        anchos[i] = (float)Math.Floor(anchos[i] * escala);
                }
                // This slot is still 0 at this point, so the sum covers only the other columns and
                // the row fills the width exactly.
                anchos[ColumnaTexto] = ancho - anchos.Sum();
                return anchos;
            }

            /// <summary>
            /// Los valores de una columna de la tabla; con <paramref name="soloSi"/>, solo los de las filas en
            /// que esa columna es verdadera.
            /// </summary>
            private static IEnumerable<string> Columna(DataTable d, string columna, string? soloSi)
                => d.Rows.Cast<DataRow>()
                    .Where(r => soloSi is null || (r[soloSi] is bool b && b))
                    .Select(r => r[columna] as string ?? string.Empty);

            /// <summary>
            /// Lo que mide la palabra más ancha del texto, en centésimas de pulgada, con la misma letra con que
            /// se pinta: ninguna palabra de una columna angosta se parte en dos.
            /// </summary>
            private float PalabraMasAncha(string texto, float pt, bool negrita)
            {
                // Blank text measures 0, so empty cells never widen a column.
                if (string.IsNullOrWhiteSpace(texto)) return 0;
                var letra = EstiloImpreso.Fuente(_familia, pt, negrita ? FontStyle.Bold : FontStyle.Regular);
                // Splitting only on spaces means hyphenated or slash-joined codes count as one
                // word and keep their full width.
                return texto.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                    .Max(p => _g.MeasureString(p, letra, PointF.Empty, StringFormat.GenericTypographic).Width * 100f);
            }

            /// <summary>Los títulos de columna, medio punto abajo del texto.</summary>
            private float PtTitulo => _pt - 0.5f;

            private DataTable DatosProductos()
            {
                var d = new DataTable("Productos");
                // Columns are named by position among the visible columns, so C0 is the first
                // column that shows, not always Clave.
                for (int i = 0; i < ColsProducto.Length; i++) d.Columns.Add("C" + i, typeof(string));
                foreach (var p in _det.Productos)
                    d.Rows.Add(Valores(ColsProducto, ValoresProducto(p)));
                return d;
            }

            private DataTable DatosInsumos(IReadOnlyList<InsumoDocumento> insumos)
            {
                var d = new DataTable("Insumos");
                for (int i = 0; i < ColsInsumo.Length; i++) d.Columns.Add("C" + i, typeof(string));
                foreach (var i in insumos)
                    d.Rows.Add(Valores(ColsInsumo, ValoresInsumo(i)));
                return d;
            }

            /// <summary>
            /// Una sección: su título y subtítulo, los títulos de columna con los anchos que caben —que dependen
            /// de la hoja y de si hay costos— y una fila por renglón de <paramref name="datos"/>, en el orden de
            /// <paramref name="cols"/>.
            /// </summary>
            private Dx.DetailReportBand Seccion(string titulo, string subtitulo, Col[] cols, DataTable datos, int nivel)
            {
                var visibles = Visibles(cols);
                // Widths are measured from the same table that feeds the rows, so the minimums fit
                // what actually prints.
                float[] an = Repartir(visibles, _util, i => Columna(datos, "C" + i, null), valoresEnNegrita: false);
                var sec = new Dx.DetailReportBand { DataSource = datos, Level = nivel };

                var grupo = new Dx.GroupHeaderBand { RepeatEveryPage = true, HeightF = 10f };
                var sub = new Dx.XRTable { LocationF = new PointF(0, 6f), WidthF = _util };
                sub.BeginInit();
                Fila(sub, 18f,
                     Celda(titulo, _util * 0.35f, _pt + 1.5f, true, _estilo.Cfg.ColorCabeceraFondo, TextAlignment.MiddleLeft),
                     Celda(subtitulo, _util * 0.65f, _pt - 0.5f, false, EstiloImpreso.Tenue, TextAlignment.MiddleLeft));
                Fila(sub, 18f, Titulos(visibles, an));
                sub.EndInit();
                sub.HeightF = sub.Rows.Cast<Dx.XRTableRow>().Sum(r => r.HeightF);
                grupo.Controls.Add(sub);
                // The header is the table plus the 6 gap above it.
                grupo.HeightF = 6f + sub.HeightF;
                sec.Bands.Add(grupo);

                var fila = new Dx.DetailBand { HeightF = 17f };
                fila.Controls.Add(TablaEnlazada(0, an, visibles, "C"));
                sec.Bands.Add(fila);
                return sec;
            }

            /// <summary>
            /// Cada producto con sus insumos debajo: una tabla plana con una fila por insumo, agrupada por
            /// <see cref="ProductoDocumento"/>. El encabezado del grupo muestra el producto y los títulos de sus
            /// insumos; el detalle, con sangría, cada insumo.
            /// </summary>
            private Dx.DetailReportBand Separado()
            {
                var visibles = Visibles(ColsProductoSeparado);
                var insumos = Visibles(ColsInsumo);

                // Cada fila lleva los valores de su producto (P) y los de su insumo (I).
                var datos = new DataTable("PorProducto");
                // Grouping is by the product's position, not its key. The same product listed
                // twice stays as two groups.
                datos.Columns.Add("Grupo", typeof(int));
                // Repeated on every row of a product so the header row can hide the input titles
                // for a product with no inputs.
                datos.Columns.Add("TieneInsumos", typeof(bool));
                // False only on the placeholder row of a product without inputs. The detail band
                // hides that row.
                datos.Columns.Add("EsInsumo", typeof(bool));
                for (int i = 0; i < ColsProductoSeparado.Length; i++) datos.Columns.Add("P" + i, typeof(string));
                for (int i = 0; i < ColsInsumo.Length; i++) datos.Columns.Add("I" + i, typeof(string));
                for (int g = 0; g < _det.Productos.Count; g++)
                {
                    var p = _det.Productos[g];
                    string[] todos = Valores(ColsProductoSeparado, ValoresProductoSeparado(p));
                    // Un producto sin insumos lleva una fila vacía, para que su encabezado salga igual.
                    var filas = p.Insumos.Count == 0
                        ? new List<InsumoDocumento?> { null }
                        : new List<InsumoDocumento?>(p.Insumos);
                    foreach (InsumoDocumento? i in filas)
                    {
                        var fila = datos.NewRow();
                        fila["Grupo"] = g;
                        fila["TieneInsumos"] = p.Insumos.Count > 0;
                        fila["EsInsumo"] = i is not null;
                        // The product values are copied into every one of its rows, because the
                        // group header binds to the current row.
                        for (int c = 0; c < todos.Length; c++) fila["P" + c] = todos[c];
                        if (i is not null)
                        {
                            string[] ins = Valores(ColsInsumo, ValoresInsumo(i));
                            for (int c = 0; c < ins.Length; c++) fila["I" + c] = ins[c];
                        }
                        datos.Rows.Add(fila);
                    }
                }

                // El producto reparte el ancho completo; los insumos, el ancho menos la sangría.
                float[] an = Repartir(visibles, _util, i => Columna(datos, "P" + i, null), valoresEnNegrita: true);
                float[] anIns = Repartir(insumos, _util - E(Sangria), i => Columna(datos, "I" + i, "EsInsumo"), valoresEnNegrita: false);

                var sec = new Dx.DetailReportBand { DataSource = datos, Level = 0 };
                // WithFirstDetail keeps the product header on the same page as its first input.
                var grupo = new Dx.GroupHeaderBand { RepeatEveryPage = true, HeightF = 10f, GroupUnion = Dx.GroupUnion.WithFirstDetail };
                grupo.GroupFields.Add(new Dx.GroupField("Grupo"));

                // El producto va sobre el fondo neutro, como título de sus insumos.
                var (gf, gt) = ColorSemantico.Suave(ColorSemantico.Neutro);
                var head = new Dx.XRTable { LocationF = new PointF(0, 8f), WidthF = _util };
                head.BeginInit();
                Fila(head, 18f, Enumerable.Range(0, visibles.Length).Select(c =>
                {
                    var x = Enlazada("P" + c, an[c], _pt, true, gt, visibles[c].Derecha);
                    x.BackColor = gf;
                    return x;
                }).ToArray());

                // Los títulos de los insumos, con la sangría; solo si el producto tiene insumos.
                Fila(head, 17f,
                    new[] { Celda(string.Empty, E(Sangria), _pt) }
                        .Concat(Titulos(insumos, anIns))
                        .ToArray()).ExpressionBindings.Add(new DevExpress.XtraReports.UI.ExpressionBinding("BeforePrint", "Visible", "[TieneInsumos]"));
                head.EndInit();
                head.HeightF = head.Rows.Cast<Dx.XRTableRow>().Sum(r => r.HeightF);
                grupo.Controls.Add(head);
                grupo.HeightF = 8f + head.HeightF;
                sec.Bands.Add(grupo);

                var insBanda = new Dx.DetailBand { HeightF = 17f };
                // The band hides itself on placeholder rows, so a product without inputs shows
                // only its header.
                insBanda.ExpressionBindings.Add(new DevExpress.XtraReports.UI.ExpressionBinding("BeforePrint", "Visible", "[EsInsumo]"));
                insBanda.Controls.Add(TablaEnlazada(E(Sangria), anIns, insumos, "I"));
                sec.Bands.Add(insBanda);
                return sec;
            }

            private static readonly Col[] ColsProductoSeparado = new[]
            {
                new Col("Clave", 90), new Col("Producto", 410),
                new Col("Cantidad", 95, Derecha: true), new Col("Costo unitario", 85, Derecha: true, Costo: true), new Col("Costo", 90, Derecha: true, Costo: true),
            };

            // --- Columnas y valores -----------------------------------------------------------

            /// <summary>Las columnas de la sección de producto terminado; las de costo solo con costos.</summary>
            private static readonly Col[] ColsProducto = new[]
            {
                new Col("Clave", 90), new Col("Producto", 240),
                new Col("Cantidad", 95, Derecha: true), new Col("Unidad", 70),
                new Col("Orden de producción", 110),
                new Col("Costo unitario", 80, Derecha: true, Costo: true), new Col("Costo", 85, Derecha: true, Costo: true),
            };

            private static readonly Col[] ColsInsumo = new[]
            {
                new Col("Clave", 90), new Col("Insumo", 325),
                new Col("Cantidad", 95, Derecha: true), new Col("Unidad", 70),
                new Col("Costo unitario", 90, Derecha: true, Costo: true), new Col("Costo total", 100, Derecha: true, Costo: true),
            };

            private string[] ValoresProducto(ProductoDocumento p)
                => new[]
                {
                    (p.Clave ?? string.Empty).Trim(), (p.Nombre ?? string.Empty).Trim(),
                    PapelProduccion.Cantidad(p.Cantidad), (p.Unidad ?? string.Empty).Trim(), (p.FolioOrden ?? string.Empty).Trim(),
                    PapelProduccion.Unitario(p.CostoUnitario), AcuseAlmacenRollo.Dinero(PapelProduccion.CostoDe(p)),
                };

            private static string[] ValoresProductoSeparado(ProductoDocumento p)
            {
                string orden = (p.FolioOrden ?? string.Empty).Trim();
                string unidad = (p.Unidad ?? string.Empty).Trim();
                return new[]
                {
                    (p.Clave ?? string.Empty).Trim(),
                    (p.Nombre ?? string.Empty).Trim() + (orden.Length > 0 ? "  ·  Orden " + orden : string.Empty),
                    PapelProduccion.Cantidad(p.Cantidad) + (unidad.Length > 0 ? " " + unidad : string.Empty),
                    PapelProduccion.Unitario(p.CostoUnitario) + " c/u",
                    AcuseAlmacenRollo.Dinero(PapelProduccion.CostoDe(p)),
                };
            }

            private static string[] ValoresInsumo(InsumoDocumento i)
                => new[]
                {
                    (i.Clave ?? string.Empty).Trim(), (i.Nombre ?? string.Empty).Trim(),
                    PapelProduccion.Cantidad(i.Cantidad), (i.Unidad ?? string.Empty).Trim(),
                    PapelProduccion.Unitario(i.CostoUnitario), AcuseAlmacenRollo.Dinero(i.CostoTotal),
                };

            /// <summary>De los valores en el orden de la sección, los que las columnas visibles usan.</summary>
            private string[] Valores(Col[] cols, string[] todos)
            {
                var o = new string[cols.Length];
                int n = 0;
                for (int i = 0; i < cols.Length; i++)
                    if (_costos || !cols[i].Costo)
                        o[n++] = todos[i];
                while (n < o.Length) o[n++] = string.Empty;
                return o;
            }

            private DevExpress.XtraReports.UI.XRTableCell[] Titulos(Col[] cols, float[] anchos)
                => cols.Select((c, i) => Celda(c.Titulo, anchos[i], PtTitulo, true, _estilo.Cfg.ColorCabeceraTexto, c.Derecha ? TextAlignment.MiddleRight : TextAlignment.MiddleLeft))
                       .Select(c =>
                       {
                           c.BackColor = _estilo.Cfg.ColorCabeceraFondo;
                           return c;
                       })
                       .ToArray();

            /// <summary>
            /// Una fila de celdas enlazadas a las columnas <paramref name="prefijo"/> + índice, desde
            /// <paramref name="x"/>, con una raya abajo.
            /// </summary>
            private Dx.XRTable TablaEnlazada(float x, float[] anchos, Col[] cols, string prefijo)
            {
                // The table is only as wide as its columns. Starting at x, an indented table ends
                // flush with the useful width.
                var t = new Dx.XRTable { LocationF = new PointF(x, 0), WidthF = anchos.Sum() };
                t.BeginInit();
                // cols[i] is matched to anchos[i], so the column list passed in must be the
                // visible list the widths were made from.
                foreach (Dx.XRTableCell c in Fila(t, 17f, anchos.Select((w, i) => Enlazada(prefijo + i, w, _pt, false, Color.Black, cols[i].Derecha)).ToArray()).Cells)
                {
                    c.Borders = BorderSide.Bottom;
                    c.BorderColor = EstiloImpreso.Raya;
                }
                t.EndInit();
                // The height stays at 17. Rows can still grow when text wraps, because cells have
                // CanGrow set.
                t.HeightF = 17f;
                return t;
            }

            private Dx.XRTableCell Enlazada(string campo, float ancho, float pt, bool negrita, Color color, bool derecha)
            {
                var c = Celda(string.Empty, ancho, pt, negrita, color, derecha ? TextAlignment.MiddleRight : TextAlignment.MiddleLeft);
                c.ExpressionBindings.Add(new DevExpress.XtraReports.UI.ExpressionBinding("BeforePrint", "Text", "[" + campo + "]"));
                return c;
            }

            private Dx.XRTableCell Celda(string texto, float ancho, float pt, bool negrita = false, Color? color = null, TextAlignment alineacion = TextAlignment.MiddleLeft)
            {
                var c = new Dx.XRTableCell { Text = texto, WidthF = ancho, Font = FuenteDx(pt, negrita) };
                c.ForeColor = color ?? Color.Black;
                c.TextAlignment = alineacion;
                // The padding is given at 96 dpi: 3 on each side and 1 top and bottom.
                c.Padding = new PaddingInfo(3f, 3f, 1f, 1f, 96f);
                c.Borders = BorderSide.None;
                c.WordWrap = true;
                c.CanGrow = true;
                c.Multiline = true;
                return c;
            }

            private static Dx.XRTableRow Fila(Dx.XRTable t, float alto, params Dx.XRTableCell[] celdas)
            {
                var r = new Dx.XRTableRow { HeightF = alto };
                r.Cells.AddRange(celdas);
                t.Rows.Add(r);
                return r;
            }

            // --- Pie del documento ------------------------------------------------------------

            /// <summary>
            /// El número de productos y, con costos, el costo total del documento; las observaciones; y debajo
            /// los cuadros de firma, juntos en la misma página.
            /// </summary>
            private void PieDelDocumento(Dx.ReportFooterBand banda)
            {
                var t = new Dx.XRTable { Name = "tblPie", LocationF = new PointF(0, 10f), WidthF = _util };
                t.BeginInit();
                // The count is formatted with invariant culture, so it never gets thousands
                // separators.
                string etiq = "Productos: " + _det.Productos.Count.ToString(System.Globalization.CultureInfo.InvariantCulture);
                if (_costos)
                {
                    // The total is the sum of the per-product costs from the same function used in
                    // the product rows, so it matches the column.
                    var total = Celda("Costo total del documento: " + AcuseAlmacenRollo.Dinero(_det.Productos.Sum(PapelProduccion.CostoDe)),
                        _util * 0.60f, _pt + 0.5f, true, Color.Black, TextAlignment.MiddleRight);
                    foreach (Dx.XRTableCell c in Fila(t, 20f, Celda(etiq, _util * 0.40f, _pt + 0.5f, true), total).Cells)
                    {
                        c.Borders = BorderSide.Top;
                        c.BorderColor = EstiloImpreso.Raya;
                    }
                }
                else
                {
                    var etiqueta = Celda(etiq, _util, _pt + 0.5f, true);
                    etiqueta.Borders = BorderSide.Top;
                    etiqueta.BorderColor = EstiloImpreso.Raya;
                    Fila(t, 20f, etiqueta);
                }
                string observaciones = (_det.Observaciones ?? string.Empty).Trim();
                if (observaciones.Length > 0)
                    Fila(t, 18f, Celda("Observaciones: " + observaciones, _util, _pt));
                t.EndInit();
                t.HeightF = t.Rows.Cast<Dx.XRTableRow>().Sum(r => r.HeightF);
                banda.Controls.Add(t);
                // The footer holds the offset of 10, the table and 4 below. The signature sub-band
                // is added after it.
                banda.HeightF = 10f + t.HeightF + 4f;

                // Cada firma: una raya y debajo su etiqueta, en los renglones que piden los bloques. Sin
                // firmas no hay cuadros.
                var bloques = FirmasDocumento.Bloques(_estilo.Firmas, (int)_util, 150);
                if (bloques.Count == 0) return;

                int renglones = FirmasDocumento.Renglones(bloques);
                var firmas = new Dx.SubBand
                {
                    Name = "sbFirmas",
                    HeightF = Sangria + renglones * 46f,
                    KeepTogether = true,
                };
                for (int fila = 0; fila < renglones; fila++)
                {
                    int cuantas = FirmasDocumento.EnRenglon(bloques, fila);
                    // Rows without signatures are skipped, but they still take their 46 of height.
                    if (cuantas <= 0) continue;
                    // Signatures in a row share the width evenly. Example: 770 with two signatures
                    // gives 385 each, and each line is 357 wide starting 14 inside its slot.
                    float ancho = _util / cuantas;
                    float y = 30f + fila * 46f;
                    foreach (var f in bloques.Where(x => x.Renglon == fila))
                    {
                        float x = f.Columna * ancho;
                        firmas.Controls.Add(new Dx.XRLabel
                        {
                            BoundsF = new RectangleF(x + 14, y, ancho - 28, 2),
                            Borders = BorderSide.Top, BorderColor = Color.Black,
                        });
                        firmas.Controls.Add(new Dx.XRLabel
                        {
                            Text = f.Etiqueta, BoundsF = new RectangleF(x + 14, y + 3, ancho - 28, 14),
                            Font = FuenteDx(_pt, bold: true), TextAlignment = TextAlignment.MiddleCenter,
                            WordWrap = true, CanGrow = true,
                        });
                    }
                }
                banda.SubBands.Add(firmas);
            }

            /// <summary>La nota del pie a la izquierda y la página a la derecha, con una raya arriba.</summary>
            private void PieDePagina(Dx.PageFooterBand banda)
            {
                const float y = 2f;
                if (_estilo.Pie.Trim().Length > 0)
                    banda.Controls.Add(new Dx.XRLabel
                    {
                        Text = _estilo.Pie.Trim(),
                        BoundsF = new RectangleF(0, y, _util - E(120f), 14f),
                        Font = FuenteDx(6.5f),
                        ForeColor = EstiloImpreso.Tenue,
                        TextAlignment = TextAlignment.MiddleLeft,
                        WordWrap = false,
                        Borders = BorderSide.Top,
                        BorderColor = EstiloImpreso.Raya,
                    });

                banda.Controls.Add(new Dx.XRPageInfo
                {
                    PageInfo = DevExpress.XtraPrinting.PageInfo.NumberOfTotal,
                    TextFormatString = "Página {0} de {1}",
                    BoundsF = new RectangleF(_util - E(120f), y, E(120f), 14f),
                    Font = FuenteDx(6.5f, bold: true),
                    ForeColor = EstiloImpreso.Tenue,
                    TextAlignment = TextAlignment.MiddleRight,
                    Borders = BorderSide.Top,
                    BorderColor = EstiloImpreso.Raya,
                });
                // The band is just tall enough for the 14-high labels at y = 2.
                banda.HeightF = y + 16f;
            }

            // --- Utilidades -------------------------------------------------------------------

            /// <summary>Escala una medida pensada para el ancho de carta al ancho útil de esta hoja.</summary>
            private float E(float centesimas) => centesimas * _k;

            private DevExpress.Drawing.DXFont FuenteDx(float pt, bool bold = false)
                => EstiloImpreso.FuenteDx(_familia, pt, bold);
        }
    }
}
