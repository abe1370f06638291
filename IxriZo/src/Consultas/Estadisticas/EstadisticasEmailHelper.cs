/*
 * Emails a statistics report. The mail configuration is checked first, then the user is asked for
 * a recipient. The grid is exported to an Excel file and a PDF in the temp folder, using either a
 * caller-supplied PDF exporter or a composite of chart pages followed by grid pages. Both files
 * are sent through ConfigCorreoFrm.EnviarCorreoAsync with an HTML body whose wording depends on
 * whether the PDF carries a chart. Once the files exist, they are deleted on every exit path: when
 * generation fails, and after the send attempt through a finally block.
 */
using DevExpress.XtraCharts;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraPrinting;
using IxriZo.Configuracion;
using System.Net;
using System.Text;

namespace IxriZo.Consultas.Estadisticas
{
    /// <summary>
    /// Helper compartido para los botones de enviar estadistica ("Por correo").
    /// Toma el grid ya construido por cada formulario y lo envia por correo.
    /// </summary>
    internal static class EstadisticasEmailHelper
    {
        /// <summary>
        /// Envia la estadistica por correo con PDF y Excel adjuntos.
        /// - Si hay charts visibles y con series, el PDF incluye esa grafica arriba y la grilla abajo.
        /// - <paramref name="charts"/> acepta multiples graficas (ej. "Por cantidad" + "Por dinero").
        /// - <paramref name="actualizarStatus"/> opcional para actualizar una barra de estado en la UI.
        /// </summary>
        public static async Task EnviarReporteAsync(
            string titulo, string nombreBase, string tipoDocumento,
            GridView gridView, GridControl gridControl,
            ChartControl[]? charts = null,
            string? infoAdicional = null,
            Action<string>? actualizarStatus = null,
            Func<string, bool>? exportarPdf = null)
        {
            // A null or invalid configuration shows a warning with config.QueFalta, or a default
            // hint, and returns before any dialog or file is created.
            var config = CorreoService.ObtenerConfig();
            if (config == null || !config.EsValido)
            {
                XtraMessageBox.Show(
                    "No hay configuración de correo válida.\n" + (config?.QueFalta ?? "Configure el correo en Configuración → Correo Electrónico."),
                    "Sin configuración de correo",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // ObtenerDestinatario returns an empty string on cancel or on an address without '@',
            // so the method stops here without sending; the dialog has already warned on a bad
            // address.
            string destinatario = ObtenerDestinatario();
            if (string.IsNullOrWhiteSpace(destinatario)) return;

            // One stamp is shared by both files so the PDF and Excel names match; it has second
            // precision, so two sends in the same second reuse the same temp paths.
            string stamp = HorarioSistema.Ahora().ToString("yyyyMMdd_HHmmss");
            string rutaPdf  = Path.Combine(Path.GetTempPath(), $"{nombreBase}_{stamp}.pdf");
            string rutaXlsx = Path.Combine(Path.GetTempPath(), $"{nombreBase}_{stamp}.xlsx");

            bool hayGrafico = false;
            try
            {
                // Excel is exported first; if it throws, the PDF is never attempted and the catch
                // below cleans up whatever was written.
                gridView.ExportToXlsx(rutaXlsx);
                // Si el consumidor provee exportarPdf (ej. Ventas por Empresa con formato propio),
                // se usa en lugar del PDF generico.
                hayGrafico = exportarPdf != null
                    ? exportarPdf(rutaPdf)
                    : ExportarPdfConGrafica(rutaPdf, gridControl, gridView, charts);
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show($"Error al generar archivos: {ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                LimpiarTemp(rutaPdf, rutaXlsx);
                return;
            }

            // The status is updated before the await, so the UI shows progress while the mail is
            // being sent.
            actualizarStatus?.Invoke($"Enviando correo a {destinatario}…");

            try
            {
                string htmlBody = ConstruirHtml(titulo, infoAdicional, hayGrafico);

                // No document id applies here, so 0 is passed and the folio is the current day as
                // yyyyMMdd; the PDF is the first attachment and the Excel the second.
                bool enviado = await ConfigCorreoFrm.EnviarCorreoAsync(
                    destinatario: destinatario,
                    asunto: $"{titulo} — {HorarioSistema.Ahora():dd/MM/yyyy}",
                    cuerpoHtml: htmlBody,
                    tipoDocumento: tipoDocumento,
                    idDocumento: 0,
                    folio: HorarioSistema.Ahora().ToString("yyyyMMdd"),
                    rutaAdjunto: rutaPdf,
                    rutaAdjunto2: rutaXlsx);

                if (enviado)
                {
                    actualizarStatus?.Invoke($"Correo enviado a {destinatario}");
                    XtraMessageBox.Show(
                        $"Correo enviado exitosamente a:\n{destinatario}\n\n" +
                        $"Adjuntos: PDF{(hayGrafico ? " (con gráfica)" : "")} + Excel",
                        "Enviado", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                else
                {
                    actualizarStatus?.Invoke("Error al enviar correo.");
                    XtraMessageBox.Show(
                        "No se pudo enviar el correo.\nVerifique la configuración SMTP.",
                        "Error de envío", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            finally
            {
                // Runs whether the mail was sent, rejected or threw; in the throwing case the
                // exception still propagates to the caller after the files are removed.
                LimpiarTemp(rutaPdf, rutaXlsx);
            }
        }

        /// <summary>
        /// Exporta PDF con grafica arriba y grilla abajo.
        /// Si charts esta vacio o sin series, exporta solo la grilla.
        /// </summary>
        public static bool ExportarPdfConGrafica(
            string rutaPdf, GridControl gridControl, GridView gridView,
            ChartControl[]? charts)
        {
            // A chart counts only if it is non-null and has at least one series, so an array
            // holding only empty charts yields a plain grid export and false.
            bool hayGrafico = false;
            if (charts != null)
                foreach (var c in charts)
                    if (c != null && c.Series.Count > 0) { hayGrafico = true; break; }

            if (!hayGrafico)
            {
                gridView.ExportToPdf(rutaPdf);
                return false;
            }

            try
            {
                // pc collects the final pages: each chart is rendered in its own PrintingSystem
                // and its pages are moved into pc in array order, then the grid pages are
                // appended, so the PDF reads charts first and table last.
                using var pc = new PrintingSystem();
                foreach (var c in charts!)
                {
                    // Repeats the filter used in the scan above so empty or null charts add no
                    // blank pages.
                    if (c == null || c.Series.Count == 0) continue;
                    using var ps = new PrintingSystem();
                    var lnk = new DevExpress.XtraPrinting.PrintableComponentLink(ps) { Component = c };
                    lnk.CreateDocument();
                    foreach (DevExpress.XtraPrinting.Page pgG in ps.Pages)
                        pc.Pages.Add(pgG);
                }
                using var ps2 = new PrintingSystem();
                var lnkGrid = new DevExpress.XtraPrinting.PrintableComponentLink(ps2) { Component = gridControl };
                lnkGrid.CreateDocument();
                foreach (DevExpress.XtraPrinting.Page pgV in ps2.Pages)
                    pc.Pages.Add(pgV);

                // True is reported only when the composite document with charts was written.
                pc.ExportToPdf(rutaPdf);
                return true;
            }
            catch
            {
                // Any failure in the composite path falls back to a grid-only PDF; if that also
                // fails the error is just logged, and false is returned either way.
                try { gridView.ExportToPdf(rutaPdf); }
                catch (Exception ex) { IxriZo.Helpers.AppLogger.Debug($"[EstadisticasEmailHelper] {ex.Message}"); }
                return false;
            }
        }

        /// <summary>Dialogo inline para pedir el correo destinatario.</summary>
        public static string ObtenerDestinatario()
        {
            // A modal dialog built on the fly; the using disposes it and its child controls once
            // the value is read.
            using var frm = new XtraForm
            {
                Text = "Enviar reporte por correo",
                Size = new System.Drawing.Size(430, 155),
                StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen,
                FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog,
                MaximizeBox = false, MinimizeBox = false
            };
            var lbl = new LabelControl { Text = "Correo destinatario:", Location = new System.Drawing.Point(14, 24) };
            var txt = new TextEdit  { Location = new System.Drawing.Point(148, 20), Size = new System.Drawing.Size(255, 22) };
            var btn = new SimpleButton { Text = "Enviar", DialogResult = System.Windows.Forms.DialogResult.OK, Location = new System.Drawing.Point(220, 64), Size = new System.Drawing.Size(85, 28) };
            var can = new SimpleButton { Text = "Cancelar", DialogResult = System.Windows.Forms.DialogResult.Cancel, Location = new System.Drawing.Point(315, 64), Size = new System.Drawing.Size(85, 28) };
            // Enter triggers the Enviar button and Esc triggers Cancelar through their
            // DialogResult values.
            frm.AcceptButton = btn; frm.CancelButton = can;
            frm.Controls.AddRange(new System.Windows.Forms.Control[] { lbl, txt, btn, can });
            if (frm.ShowDialog() != System.Windows.Forms.DialogResult.OK) return "";
            string v = txt.Text.Trim();
            // The only validation is the presence of '@'; the text is trimmed first.
            if (!v.Contains('@'))
            {
                XtraMessageBox.Show("Ingrese un correo electrónico válido.", "Validación", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return "";
            }
            return v;
        }

        private static string ConstruirHtml(string titulo, string? infoAdicional, bool hayGrafico)
        {
            var sb = new StringBuilder();
            // The title is HTML-encoded, while infoAdicional on the next branch is inserted as
            // given, so callers can pass markup there.
            sb.Append($"<h2>{WebUtility.HtmlEncode(titulo)}</h2>");
            sb.Append($"<p>Generado el <b>{HorarioSistema.Ahora():dd/MM/yyyy HH:mm}</b>.</p>");
            if (!string.IsNullOrWhiteSpace(infoAdicional))
                sb.Append($"<p>{infoAdicional}</p>");
            // The attachment description changes with hayGrafico, matching what the PDF actually
            // contains.
            if (hayGrafico)
                sb.Append("<p>Se adjuntan dos archivos:<br/>&nbsp;• <b>PDF</b> — incluye la gráfica y la tabla de datos.<br/>&nbsp;• <b>Excel</b> — tabla completa para análisis.</p>");
            else
                sb.Append("<p>Se adjuntan dos archivos:<br/>&nbsp;• <b>PDF</b> — tabla de datos.<br/>&nbsp;• <b>Excel</b> — misma tabla para análisis.</p>");
            sb.Append("<hr/><p style='color:gray;font-size:11px;'>Generado por IxriZo — pos-vendor.example</p>");
            return sb.ToString();
        }

        private static void LimpiarTemp(params string[] rutas)
        {
            // Each path is handled separately: a missing file is skipped, and a failed delete is
            // logged without stopping the remaining deletions.
            foreach (var r in rutas)
                try { if (File.Exists(r)) File.Delete(r); }
                catch (Exception ex) { IxriZo.Helpers.AppLogger.Debug($"[EstadisticasEmailHelper] {ex.Message}"); }
        }
    }
}
