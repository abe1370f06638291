/*
 * Sends a DevExpress report to a printer, or shows it in preview, following per-document options.
 * ImprimirCon is the common path. It resolves the printer name, applies the document options and
 * final feed, and rebuilds the report. Then it either shows a preview or picks a paper path: OPOS
 * text, raw ESC/POS text, or the normal Windows driver. Each copy can get its own stamped label,
 * and printing and previews are recorded through Anotar. The public entry points differ only in
 * copy count, whether anything is recorded, and whether the conversion rule runs. The two static
 * hooks let a caller intercept sending and preview.
 */
using System;
using System.Drawing;
using System.Drawing.Printing;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraPrinting;
using DevExpress.XtraReports.UI;
using IxriZo.Helpers;

namespace IxriZo.Impresion
{
    internal static class PrintCopiesHelper
    {
        /// <summary>
        /// When set, this replaces each per-copy send and also bypasses the OPOS and raw-text
        /// paths; it receives the printer name, or null when none was given.
        /// </summary>
        internal static Action<ReportPrintTool, string> EnvioDePrueba;

        /// <summary>
        /// When set, this replaces the preview dialog in both ImprimirCon and Previa.
        /// </summary>
        internal static Action<ReportPrintTool> PreviaDePrueba;

        /// <summary>
        /// The label is found again by this name on later copies, so its text is replaced instead
        /// of a second label being inserted.
        /// </summary>
        private const string NombreEtiquetaCopia = "lblEtiquetaCopia";

        /// <summary>
        /// Copies are read through a delegate, so salida.Copias is only evaluated when the code
        /// reaches real printing, not on the preview path.
        /// </summary>
        public static void Imprimir(ReportPrintTool printTool, SalidaImpresion salida,
                                    string idDocumento = null, RegistroImpresion registro = null,
                                    bool yaDecidido = false)
            => ImprimirCon(printTool, salida.Impresora, () => salida.Copias, idDocumento, registro, yaDecidido: yaDecidido);

        /// <summary>
        /// Lets callers know beforehand whether ImprimirCon will open a preview instead of
        /// printing.
        /// </summary>
        public static bool SeraPrevia(string idDocumento) => MostrarPrevia(idDocumento);

        private static void ImprimirCon(ReportPrintTool printTool, string impresora, Func<int> copiasDe,
                                        string idDocumento, RegistroImpresion registro, bool anotar = true,
                                        bool yaDecidido = false)
        {
            if (!string.IsNullOrWhiteSpace(impresora))
                impresora = IxriZo.Helpers.PrinterResolver.ResolverImpresora(impresora);

            // Options and the final feed need a document id; a failed rebuild is only logged and
            // printing continues with the existing document.
            if (printTool.Report is XtraReport reportePreparado && idDocumento != null)
            {
                OpcionesDocumento.Aplicar(reportePreparado, idDocumento);
                // The extra feed enlarges the last band before the document is rebuilt, so the
                // preview shows it too.
                AplicarAvanceFinal(reportePreparado, idDocumento);
                try { reportePreparado.CreateDocument(); }
                catch (Exception ex) { AppLogger.Debug("[PrintCopiesHelper] regenerar opciones: " + ex.Message); }
            }

            // A configured preview replaces printing entirely; it is recorded with 0 copies and no
            // printer.
            if (printTool.Report is XtraReport vistaPrevia && MostrarPrevia(idDocumento))
            {
                if (anotar) Anotar(registro, idDocumento, null, 0, true);
                if (PreviaDePrueba != null) { PreviaDePrueba(printTool); return; }
                printTool.ShowPreviewDialog();
                return;
            }

            string[] etiquetas = EtiquetasDeCopia(idDocumento);
            int copias = copiasDe();
            // A copy count of zero or less still prints once.
            if (copias < 1) copias = 1;

            // The text conversions only apply to real sends; when they are skipped or fail,
            // control falls through to the driver loop below.
            if (printTool.Report is XtraReport reportePapel && EnvioDePrueba == null)
            {
                var camino = ConversionDe(reportePapel, impresora, yaDecidido);
                if (camino == Core.Impresion.ConversionReporte.TextoPorOpos)
                {
                    // True means at least one copy came out over OPOS, so the driver does not
                    // print it again; false sends the whole job through Windows.
                    if (ImprimirPorOpos(reportePapel, copias, etiquetas, idDocumento))
                    {
                        if (anotar) Anotar(registro, idDocumento, null, copias, false);
                        return;
                    }
                }
                else if (camino == Core.Impresion.ConversionReporte.TextoCrudo)
                {
                    // An explicit printer is used first; otherwise the Windows printer is used
                    // only when its driver is text-only; an empty name falls through to the driver
                    // loop.
                    string nombre = !string.IsNullOrWhiteSpace(impresora)
                        ? impresora
                        : (SalidaGrafica.DriverSoloTexto() ? SalidaGrafica.ImpresoraDeWindows() : string.Empty);
                    if (nombre.Length > 0)
                    {
                        ImprimirComoTexto(reportePapel, nombre, copias, etiquetas, idDocumento);
                        if (anotar) Anotar(registro, idDocumento, nombre, copias, false);
                        return;
                    }
                }
            }

            // The printer's start and end sequences bracket all copies, not each one.
            SecuenciasImpresora.Inicial(impresora);
            for (int i = 0; i < copias; i++)
            {
                if (etiquetas.Length > 0 && printTool.Report is XtraReport report)
                {
                    // Labels are assigned by copy index, and the last one repeats: with
                    // "Original|Copia" and 3 copies the labels are Original, Copia, Copia.
                    EstamparEtiquetaCopia(report, etiquetas[Math.Min(i, etiquetas.Length - 1)]);
                    try { report.CreateDocument(); }
                    catch (Exception ex) { AppLogger.Debug("[PrintCopiesHelper] regenerar: " + ex.Message); }
                }

                if (EnvioDePrueba != null) EnvioDePrueba(printTool, string.IsNullOrWhiteSpace(impresora) ? null : impresora);
                else if (!string.IsNullOrWhiteSpace(impresora)) printTool.Print(impresora);
                else printTool.Print();
            }
            SecuenciasImpresora.Final(impresora);

            if (anotar) Anotar(registro, idDocumento, impresora, copias, false);
        }

        private static Core.Impresion.ConversionReporte ConversionDe(XtraReport report, string impresora, bool yaDecidido)
        {
            try
            {
                bool driverSoloTexto = SalidaGrafica.DriverSoloTexto(impresora);
                // When the decision was already taken, the roll and barcode rule is skipped: only
                // a text-only driver leads to raw text, and OPOS is never chosen.
                if (yaDecidido) return driverSoloTexto
                    ? Core.Impresion.ConversionReporte.TextoCrudo
                    : Core.Impresion.ConversionReporte.Ninguna;

                // Whether the report holds any barcode control is passed to the rule together with
                // the roll flag and the configured mode.
                bool tieneCodigoDeBarras = OpcionesTicket.Buscar(report, c => c is XRBarCode).Count > 0;
                return Core.Impresion.CaminoPapelRegla.Conversion(
                    OpcionesDocumento.EsRollo(report), SalidaGrafica.ModoConfigurado(),
                    driverSoloTexto, tieneCodigoDeBarras);
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[PrintCopiesHelper] camino del papel: " + ex.Message);
                // Any failure while deciding falls back to normal driver printing.
                return Core.Impresion.ConversionReporte.Ninguna;
            }
        }

        private static bool ImprimirPorOpos(XtraReport report, int copias, string[] etiquetas, string idDocumento)
        {
            try
            {
                var config = new IxriZo.Configuracion.ConfigService();
                string impresora = Dispositivos.Opos.OposDispositivos.ImpresoraNombre(config);
                string progId = Dispositivos.Opos.OposDispositivos.ImpresoraProgId(config);
                // The ticket width is snapped to 32 or 40 columns: a 30-column report prints at
                // 32, and a 42-column one at 40.
                int columnas = ReporteATexto.Columnas(report) <= 32 ? 32 : 40;
                // The document's final-line count is passed to the device as extra feed after each
                // ticket.
                int avance = OpcionesDocumento.ParaTexto(idDocumento ?? string.Empty).LineasFinales;

                for (int i = 0; i < copias; i++)
                {
                    if (etiquetas.Length > 0)
                    {
                        EstamparEtiquetaCopia(report, etiquetas[Math.Min(i, etiquetas.Length - 1)]);
                        try { report.CreateDocument(); } catch { }
                    }
                    var renglones = ReporteATexto.Ajustar(ReporteATexto.Convertir(report), columnas);
                    if (!Dispositivos.Opos.OposPosPrinterDevice.ImprimirTicketTexto(impresora, progId, renglones,
                            lineasFormato: avance))
                    {
                        AppLogger.Warn($"[PrintCopiesHelper] OPOS «{impresora}» no respondió con {idDocumento ?? "el documento"}"
                                       + (i == 0 ? "; sale por el driver de Windows." : $"; salieron {i} de {copias} copias."));
                        // A failure on the first copy returns false so the driver prints
                        // everything; a later failure counts as printed.
                        return i > 0;
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                AppLogger.Warn($"[PrintCopiesHelper] OPOS con {idDocumento ?? "el documento"}: {ex.Message}; sale por el driver de Windows.");
                return false;
            }
        }

        /// <summary>
        /// Composes ESC/POS bytes per copy and sends them raw. If the raw send fails, it retries
        /// the same lines as GDI text, and only throws when that also fails.
        /// </summary>
        private static void ImprimirComoTexto(XtraReport report, string impresora, int copias, string[] etiquetas, string idDocumento)
        {
            int columnas = ReporteATexto.Columnas(report);
            SecuenciasImpresora.Inicial(impresora);
            for (int i = 0; i < copias; i++)
            {
                if (etiquetas.Length > 0)
                {
                    EstamparEtiquetaCopia(report, etiquetas[Math.Min(i, etiquetas.Length - 1)]);
                    try { report.CreateDocument(); } catch { }
                }

                var renglones = ReporteATexto.Ajustar(ReporteATexto.Convertir(report), columnas);
                // At least 3 final lines are fed: a configured 0 becomes 3, and 5 stays 5.
                int lineasFinales = Math.Max(3, OpcionesDocumento.ParaTexto(idDocumento ?? string.Empty).LineasFinales);
                byte[] datos = Core.Impresion.TicketEscPos.Componer(
                    renglones, null, null, null, lineasFinales, SecuenciasImpresora.Bytes("DEV_ESCAPE_INICIAL"));

                if (!IxriZo.Restaurante.RawPrinterHelper.SendBytesToPrinter(
                        impresora, datos, "IxriZo " + (idDocumento ?? "documento"), out string detalle))
                {
                    AppLogger.Warn($"[PrintCopiesHelper] texto crudo a «{impresora}» falló ({detalle}); se manda por GDI.");
                    if (!IxriZo.Restaurante.RawPrinterHelper.ImprimirTextoGdi(
                            impresora, string.Join("\n", renglones), out string detalleGdi, lineasFinales))
                        throw new InvalidOperationException("No se pudo imprimir en «" + impresora + "» (driver de solo texto): " + detalleGdi);
                }
            }
            SecuenciasImpresora.Final(impresora);
        }

        /// <summary>
        /// Always records a preview, even when the hook is set; it applies document options but
        /// does not add the final-feed height that ImprimirCon adds.
        /// </summary>
        public static void Previa(ReportPrintTool printTool, string idDocumento, RegistroImpresion registro = null,
                                  bool ribbon = false)
        {
            Anotar(registro, idDocumento, null, 0, esPrevia: true);
            if (printTool.Report is XtraReport report && idDocumento != null)
            {
                OpcionesDocumento.Aplicar(report, idDocumento);
                try { report.CreateDocument(); }
                catch (Exception ex) { AppLogger.Debug("[PrintCopiesHelper] previa con opciones: " + ex.Message); }
            }
            if (PreviaDePrueba != null) { PreviaDePrueba(printTool); return; }
            if (ribbon) printTool.ShowRibbonPreviewDialog();
            else printTool.ShowPreviewDialog();
        }

        /// <summary>
        /// When no record is passed, one is built from the document id; a blank id passes null to
        /// the log service.
        /// </summary>
        private static void Anotar(RegistroImpresion registro, string idDocumento, string impresora,
                                   int copias, bool esPrevia)
            => BitacoraImpresionService.Registrar(
                registro ?? (string.IsNullOrWhiteSpace(idDocumento) ? null : new RegistroImpresion(idDocumento, null)),
                impresora, copias, esPrevia);

        /// <summary>
        /// The option text is split on '|', trimmed, and emptied entries are dropped: " Original |
        /// | Copia " gives Original and Copia.
        /// </summary>
        private static string[] EtiquetasDeCopia(string idDocumento)
        {
            if (idDocumento == null) return Array.Empty<string>();
            if (!DocumentosImpresion.Admite(idDocumento, OpcionDocumento.CopiasEtiquetas)) return Array.Empty<string>();
            string texto = OpcionesDocumento.Texto(idDocumento, "COPIAS_ETIQUETAS");
            if (string.IsNullOrWhiteSpace(texto)) return Array.Empty<string>();
            return texto.Split('|').Select(s => s.Trim()).Where(s => s.Length > 0).ToArray();
        }

        /// <summary>
        /// Preview needs a document id, support for the Previa option and the PREVIA flag turned
        /// on.
        /// </summary>
        private static bool MostrarPrevia(string idDocumento)
            => idDocumento != null
               && DocumentosImpresion.Admite(idDocumento, OpcionDocumento.Previa)
               && OpcionesDocumento.Bandera(idDocumento, "PREVIA");

        /// <summary>
        /// Reuses an existing label by name; if the named control is not an XRLabel, nothing
        /// changes. Errors are only logged, so printing goes on without the label.
        /// </summary>
        private static void EstamparEtiquetaCopia(XtraReport report, string etiqueta)
        {
            try
            {
                var existente = OpcionesTicket.Buscar(report,
                    c => string.Equals(c.Name, NombreEtiquetaCopia, StringComparison.OrdinalIgnoreCase));
                if (existente.Count > 0)
                {
                    if (existente[0] is XRLabel lbl) lbl.Text = etiqueta;
                    return;
                }

                var etiq = new XRLabel
                {
                    Name = NombreEtiquetaCopia, Text = etiqueta,
                    Font = new Font("Segoe UI", 9f, FontStyle.Bold), ForeColor = Color.Black,
                    Multiline = true, CanGrow = true, TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleCenter
                };
                // A new label is inserted at the top of the report with a height of 20.
                OpcionesTicket.InsertarArriba(report, etiq, 20f);
            }
            catch (Exception ex) { AppLogger.Debug("[PrintCopiesHelper] etiqueta de copia: " + ex.Message); }
        }

        private static void AplicarAvanceFinal(XtraReport report, string idDocumento)
        {
            if (report == null || idDocumento == null) return;
            if (!DocumentosImpresion.Admite(idDocumento, OpcionDocumento.LineasFinales)) return;
            int lineas = OpcionesDocumento.Numero(idDocumento, "LINEAS_FINALES");
            if (lineas <= 0) return;
            try
            {
                var banda = OpcionesDocumento.BandaDelFinal(report);
                // Each extra line adds 11 units of band height: 4 lines enlarge the last band by
                // 44.
                if (banda != null) banda.HeightF += lineas * 11f;
            }
            catch (Exception ex) { AppLogger.Debug("[PrintCopiesHelper] avance final: " + ex.Message); }
        }

        public static bool ImprimirSiHayImpresora(ReportPrintTool printTool, SalidaImpresion salida,
                                                  string idDocumento = null, RegistroImpresion registro = null)
        {
            // Returns false without printing or recording anything when no output is configured.
            if (!salida.Hay) return false;
            Imprimir(printTool, salida, idDocumento, registro, yaDecidido: false);
            return true;
        }

        /// <summary>
        /// Prints one copy with no document options and no record; since yaDecidido is set, only a
        /// text-only driver changes the path.
        /// </summary>
        public static void ImprimirDirecto(ReportPrintTool printTool, string impresora)
            => ImprimirCon(printTool, impresora, () => 1, null, null, yaDecidido: true);

        /// <summary>
        /// Prints one unrecorded copy but runs the full roll and barcode rule, so OPOS or raw text
        /// may be chosen.
        /// </summary>
        public static void ImprimirComoRollo(ReportPrintTool printTool, string impresora)
            => ImprimirCon(printTool, impresora, () => 1, null, null, anotar: false, yaDecidido: false);

        /// <summary>
        /// Applies the document's options and copies, skips recording, and, like ImprimirDirecto,
        /// bypasses the conversion rule.
        /// </summary>
        public static void ImprimirSinBitacora(ReportPrintTool printTool, SalidaImpresion salida, string idDocumento)
            => ImprimirCon(printTool, salida.Impresora, () => salida.Copias, idDocumento, null, anotar: false,
                yaDecidido: true);
    }
}
