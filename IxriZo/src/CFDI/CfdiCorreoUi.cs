using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Data.SqlClient;
using DevExpress.XtraEditors;
using IxriZo.Configuracion;
using IxriZo.Core.Correo;
using IxriZo.Diagnostico;
using IxriZo.Helpers;
using IxriZo.Impresion;

namespace IxriZo.CFDI
{
    /// <summary>
    /// Ofrecer y ejecutar el envío por correo de los comprobantes CFDI 4.0 / REP 2.0
    /// (factura, nota de crédito y complemento de pago).
    /// </summary>
    public static class CfdiCorreoUi
    {
        public enum TipoCfdi
        {
            Factura,
            NotaCredito,
            ComplementoPago
        }

        /// <summary>
        /// Tras timbrar: según el modo de envío configurado, envía directamente o pregunta al cajero
        /// si desea enviar el comprobante por correo. Devuelve true si realmente se envió.
        /// </summary>
        public static async Task<bool> OfrecerEnviarAsync(IWin32Window? owner, TipoCfdi tipo, int idDocumento)
        {
            try
            {
                // Only complemento de pago uses the "COMPLEMENTO_PAGO" send mode. Factura and nota
                // de crédito both use "FACTURA".
                var (concepto, articulo, verbo, _) = Textos(tipo);
                // Se comprueba ANTES de ofrecer nada: si el cliente no tiene
                // correo, preguntar obliga al cajero a rechazar y deja la sospecha de que el envío
                // falló cuando en realidad nunca pudo ocurrir.
                var plan = EnvioDocumento.Resolver(
                    OpcionesDocumento.ModoEnvio(tipo == TipoCfdi.ComplementoPago
                        ? "COMPLEMENTO_PAGO"
                        : "FACTURA"),
                    TieneDestinatario(tipo, idDocumento),
                    CorreoService.HayConfiguracionValida(out string _),
                    false);

                // Neither sending nor asking: the plan only produces a notice, and only when it is
                // degraded.
                if (!plan.Envia && !plan.Pregunta)
                {
                    // Si el envío quedó degradado (sin correo del cliente o sin configuración),
                    // se le avisa al cajero en lugar de terminar en silencio.
                    if (plan.Degradado)
                        Avisar(owner, $"No se envió {articulo} por correo. {plan.Motivo}", MessageBoxIcon.Information);
                    return false;
                }

                if (plan.Envia)
                    return await EnviarAsync(owner, tipo, idDocumento);

                var r = Preguntar(owner, $"¿Desea enviar {articulo} por correo electrónico ahora?", "Enviar " + concepto.ToLowerInvariant());
                if (r != DialogResult.Yes) return false;

                return await EnviarAsync(owner, tipo, idDocumento);
            }
            catch (Exception ex)
            {
                // Una excepción aquí se registra y se avisa; no debe interrumpir a quien llama.
                ErroresUi.Registrar("CfdiCorreoUi.OfrecerEnviarAsync", ex);
                Avisar(owner, "No fue posible procesar el envío por correo: " + ex.Message, MessageBoxIcon.Warning);
                return false;
            }
        }

        /// <summary>
        /// Envía directamente el comprobante por correo (sin preguntar).
        /// </summary>
        public static async Task<bool> EnviarAsync(IWin32Window? owner, TipoCfdi tipo, int idDocumento)
        {
            var (concepto, articulo, verbo, carpeta) = Textos(tipo);
            try
            {
                // Ids of zero or less return false without any notice to the cashier.
                if (idDocumento <= 0) return false;

                if (!TryLeerDatos(tipo, idDocumento, out var datos))
                {
                    Avisar(owner, $"No se encontró {articulo} (Id {idDocumento}).", MessageBoxIcon.Warning);
                    return false;
                }

                // No se manda un comprobante sin UUID o con UUID pendiente ("PEND-"):
                // fiscalmente todavía no existe.
                if (datos.Uuid.Length == 0 || datos.Uuid.StartsWith("PEND-", StringComparison.OrdinalIgnoreCase))
                {
                    Avisar(owner,
                        $"{concepto} {datos.Folio} todavía NO está timbrada ante el SAT (sin UUID).\n\n" +
                        "Tímbrela primero: si se envía así, el cliente archiva un comprobante " +
                        "que fiscalmente no existe.",
                        MessageBoxIcon.Warning);
                    return false;
                }

                // Mejor aviso claro que un fallo después de timbrar.
                if (CorreoDestinatarios.Separar(datos.Email).Count == 0)
                {
                    Avisar(owner,
                        "El cliente no tiene correo capturado.\n\n" +
                        "Captúrelo en su ficha (Clientes → Correo) y vuelva a enviar el comprobante.",
                        MessageBoxIcon.Warning);
                    return false;
                }

                // The PDF is generated on the thread pool so the form stays responsive. The XML is
                // prepared on the calling thread.
                string? rutaPdf = await Task.Run(() => ExportarPdf(tipo, idDocumento));
                string? rutaXml = MaterializarXml(tipo, datos);

                if (rutaPdf == null && rutaXml == null)
                {
                    Avisar(owner,
                        $"No se pudo preparar ni el PDF ni el XML de {articulo} {datos.Folio}, " +
                        "así que no se envió nada.\n\nRevise la bitácora de errores y reintente.",
                        MessageBoxIcon.Warning);
                    return false;
                }

                // Both paths being null already returned above, so at most one attachment is
                // missing here. falta names it, and the cashier decides whether to send with the
                // other one.
                string falta = rutaPdf == null ? "el PDF" : rutaXml == null ? "el XML" : string.Empty;
                if (falta.Length > 0)
                {
                    var seguir = Preguntar(owner,
                        $"No se pudo adjuntar {falta} de {articulo} {datos.Folio}.\n\n" +
                        $"¿Enviar de todos modos solo con {(rutaPdf == null ? "el XML" : "el PDF")}?",
                        "Enviar por correo");
                    if (seguir != DialogResult.Yes) return false;
                }

                string asunto = $"{concepto} CFDI {datos.Folio} - UUID {datos.Uuid}";
                string cuerpo =
                    $"<h2>{concepto} (CFDI 4.0)</h2>" +
                    $"<p>Folio: <b>{datos.Folio}</b></p>" +
                    $"<p>UUID: <b>{datos.Uuid}</b></p>" +
                    $"<p>Se adjunta{(rutaPdf != null && rutaXml != null ? "n el XML y el PDF" : (rutaPdf != null ? " el PDF" : " el XML"))} del comprobante.</p>";

                // carpeta comes from Textos and is one of "Factura", "NotaCredito" or
                // "ComplementoPago".
                bool enviado = await ConfigCorreoFrm.EnviarCorreoAsync(
                    datos.Email, asunto, cuerpo, carpeta, idDocumento, datos.Folio, rutaPdf, rutaXml);

                if (enviado)
                {
                    Avisar(owner, $"{concepto} {verbo} por correo a {datos.Email}.", MessageBoxIcon.Information);
                    return true;
                }

                Avisar(owner,
                    "No fue posible enviar el correo.\n\n" +
                    "Revise la configuración de correo y el historial de envíos (Configuración → Correo).",
                    MessageBoxIcon.Warning);
                return false;
            }
            catch (Exception ex)
            {
                // Una excepción del envío o de la exportación se registra y se avisa al cajero.
                ErroresUi.Registrar("CfdiCorreoUi.EnviarAsync", ex);
                Avisar(owner, "No fue posible enviar el comprobante por correo: " + ex.Message, MessageBoxIcon.Warning);
                return false;
            }
        }

        /// <summary>
        /// The values are display concept, article phrase, past participle matching the gender, and
        /// folder/file prefix. Every value not listed falls to the Factura texts.
        /// </summary>
        private static (string concepto, string articulo, string verbo, string carpeta) Textos(TipoCfdi tipo)
        {
            return tipo switch
            {
                TipoCfdi.NotaCredito   => ("Nota de crédito", "esta nota de crédito", "enviada", "NotaCredito"),
                TipoCfdi.ComplementoPago => ("Complemento de pago", "este complemento de pago", "enviado", "ComplementoPago"),
                _                      => ("Factura", "esta factura", "enviada", "Factura")
            };
        }

        /// <summary>
        /// Genera y exporta el PDF a un temporal. null si el servicio no pudo generarlo o no
        /// dejó el archivo — el caller decide si manda el correo solo con XML o no manda nada.
        /// </summary>
        private static string? ExportarPdf(TipoCfdi tipo, int idDocumento)
        {
            try
            {
                return tipo == TipoCfdi.ComplementoPago
                    ? new ComplementoPagoPrintService().ExportarComplementoPagoPdfTemporal(idDocumento)
                    : new FacturaPrintService().ExportarFacturaPdfTemporal(idDocumento);
            }
            catch (Exception ex)
            {
                AppLogger.Error($"[CfdiCorreoUi] No se pudo generar el PDF del comprobante {idDocumento} ({tipo}).", ex);
                return null;
            }
        }

        /// <summary>
        /// Deja el XML timbrado en un archivo real para adjuntar. Se usa el que ya guardó el
        /// timbrado (RutaXML) y solo se rearma desde la BD si el archivo no está. El nombre sale de
        /// Serie+Folio y del UUID, saneados de los chars inválidos para nombre de archivo.
        /// </summary>
        private static string? MaterializarXml(TipoCfdi tipo, DatosCfdi datos)
        {
            // Any failure is logged and returns null, so the caller can still send the PDF alone.
            try
            {
                // The file saved at stamping is preferred. The temp copy is only written when that
                // path is empty or the file is gone.
                if (datos.RutaXml.Length > 0 && File.Exists(datos.RutaXml))
                    return datos.RutaXml;

                string xml = datos.XmlTimbrado.Trim();
                // A missing or whitespace-only XML returns null, meaning "no XML attachment".
                if (xml.Length == 0) return null;

                string prefijo = Textos(tipo).carpeta;
                // Example: folio "A15" with UUID u gives "Factura_A15_u.xml" in the temp folder.
                // Sending the same document again overwrites that file.
                string nombre = $"{prefijo}_{Sanear(datos.Folio)}_{Sanear(datos.Uuid)}.xml";
                string ruta = Path.Combine(Path.GetTempPath(), nombre);
                // UTF-8 sin BOM, como sale del CFDI.
                File.WriteAllText(ruta, xml, new System.Text.UTF8Encoding(false));
                return ruta;
            }
            catch (Exception ex)
            {
                AppLogger.Error($"[CfdiCorreoUi] No se pudo preparar el XML del comprobante {datos.IdDocumento} ({tipo}).", ex);
                return null;
            }
        }

        /// <summary>Quita los chars inválidos del nombre de archivo (guiones quedan intactos).</summary>
        private static string Sanear(string valor)
        {
            // Every invalid file-name character becomes '_'. An empty result turns into
            // "SIN_FOLIO"; this also applies when the UUID is what was passed.
            string s = (valor ?? string.Empty).Trim();
            foreach (char c in Path.GetInvalidFileNameChars())
                s = s.Replace(c, '_');
            return s.Length == 0 ? "SIN_FOLIO" : s;
        }

        // Indica si el cliente del comprobante tiene al menos un correo; si no se puede leer,
        // se supone que sí para no inventar el aviso de correo faltante.
        private static bool TieneDestinatario(TipoCfdi tipo, int idDocumento)
        {
            try
            {
                // A read failure returns true. The later send attempt in EnviarAsync then reports
                // the real problem.
                if (!TryLeerDatos(tipo, idDocumento, out var datos))
                    return true;   // no se pudo leer → no inventar el aviso por correo faltante

                return CorreoDestinatarios.Separar(datos.Email).Count > 0;
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[CfdiCorreoUi.TieneDestinatario] " + ex.Message);
                return true;
            }
        }

        private static bool TryLeerDatos(TipoCfdi tipo, int idDocumento, out DatosCfdi datos)
        {
            // datos is never null, even when this returns false.
            datos = new DatosCfdi { IdDocumento = idDocumento };

            try
            {
                string sql = tipo == TipoCfdi.ComplementoPago ? SqlComplemento() : SqlFactura();

                using var cn = SqlConnectionFactory.OpenNew();
                using var cmd = new SqlCommand(sql, cn);
                cmd.Parameters.AddWithValue("@Id", idDocumento);
                using var dr = cmd.ExecuteReader();
                if (!dr.Read()) return false;

                // dr["..."] throws if the column is absent. That is why both SQL builders always
                // emit all five aliases, using '' as the fallback.
                datos.Folio = dr["Folio"]?.ToString()?.Trim() ?? string.Empty;
                datos.Uuid = dr["UUID"]?.ToString()?.Trim() ?? string.Empty;
                datos.Email = dr["Email"]?.ToString() ?? string.Empty;
                datos.RutaXml = dr["RutaXML"]?.ToString()?.Trim() ?? string.Empty;
                datos.XmlTimbrado = dr["XMLTimbrado"]?.ToString() ?? string.Empty;

                // A document with no serie or folio uses its Id as the folio, so the subject and
                // the file name are never left blank.
                if (datos.Folio.Length == 0) datos.Folio = idDocumento.ToString();
                return true;
            }
            catch (Exception ex)
            {
                AppLogger.Error($"[CfdiCorreoUi] No se pudieron leer los datos del comprobante {idDocumento} ({tipo}).", ex);
                return false;
            }
        }

        private static string SqlFactura()
        {
            // RutaXML puede no existir — se lee de forma tolerante.
            string rutaXml = ColumnaExiste("Facturas", "RutaXML")
                ? "ISNULL(f.RutaXML,'')"
                : "''";

            // El XML timbrado puede estar en Facturas.XMLTimbrado o en FacturasXML.XMLTimbrado;
            // se toma la primera copia no vacía de las que existan.
            bool hayXmlNuevo = ColumnaExiste("Facturas", "XMLTimbrado");
            bool hayTabla = TablaExiste("FacturasXML");
            const string xmlnuevo =
                "ISNULL((SELECT TOP 1 x.XMLTimbrado FROM dbo.FacturasXML x WHERE x.IdFactura = f.IdFactura),'')";
            // NULLIF turns an empty Facturas.XMLTimbrado into NULL, so the FacturasXML copy is
            // used instead.
            string xml = hayXmlNuevo && hayTabla
                ? $"ISNULL(NULLIF(f.XMLTimbrado,''), {xmlnuevo})"
                : hayXmlNuevo ? "ISNULL(f.XMLTimbrado,'')"
                : hayTabla ? xmlnuevo
                : "''";

            // Folio is Serie followed by Folio with no separator. Serie "A" and Folio 15 give
            // "A15".
            return $@"
SELECT TOP 1
    CONCAT(ISNULL(f.Serie,''), CONVERT(nvarchar(30), ISNULL(f.Folio,''))) AS Folio,
    ISNULL(f.UUID,'')  AS UUID,
    {ExprEmailCliente()} AS Email,
    {rutaXml}      AS RutaXML,
    {xml}          AS XMLTimbrado
FROM dbo.Facturas f
LEFT JOIN dbo.Clientes c ON c.IdCliente = f.IdCliente
WHERE f.IdFactura = @Id";
        }

        private static string SqlComplemento()
        {
            bool tieneSerie = ColumnaExiste("PagosCFDI", "Serie");
            // A NULL Folio falls back to IdPagoCFDI. Without a Folio column, the Id alone is used.
            string folio = ColumnaExiste("PagosCFDI", "Folio")
                ? (tieneSerie
                    ? "CONCAT(ISNULL(p.Serie,''), ISNULL(p.Folio, CONVERT(nvarchar(30), p.IdPagoCFDI)))"
                    : "ISNULL(p.Folio, CONVERT(nvarchar(30), p.IdPagoCFDI))")
                : "CONVERT(nvarchar(30), p.IdPagoCFDI)";
            string uuid = ColumnaExiste("PagosCFDI", "UUID") ? "ISNULL(p.UUID,'')" : "''";
            string rutaXml = ColumnaExiste("PagosCFDI", "RutaXML") ? "ISNULL(p.RutaXML,'')" : "''";
            string xmlTim = ColumnaExiste("PagosCFDI", "XMLTimbrado") ? "ISNULL(p.XMLTimbrado,'')" : "''";

            return $@"
SELECT TOP 1
    {folio}        AS Folio,
    {uuid}         AS UUID,
    {ExprEmailCliente()} AS Email,
    {rutaXml}      AS RutaXML,
    {xmlTim}          AS XMLTimbrado
FROM dbo.PagosCFDI p
LEFT JOIN dbo.Facturas f ON f.IdFactura = p.IdFactura
LEFT JOIN dbo.Clientes c ON c.IdCliente = f.IdCliente
WHERE p.IdPagoCFDI = @Id";
        }

        private static string ExprEmailCliente()
        {
            // Algunos esquemas tienen la columna 'Email' y otros 'email'.
            if (ColumnaExiste("Clientes", "Email"))
                return "ISNULL(c.Email,'')";
            if (ColumnaExiste("Clientes", "email"))
                return "ISNULL(c.email,'')";
            return "''";
        }

        /// <summary>
        /// Each check opens its own connection, so building one query costs several round trips.
        /// Errors return false, and the affected expression degrades to ''.
        /// </summary>
        private static bool ColumnaExiste(string tabla, string columna)
        {
            try
            {
                using var cn = SqlConnectionFactory.OpenNew();
                using var cmd = new SqlCommand(
                    "SELECT CASE WHEN COL_LENGTH(@tb, @col) IS NULL THEN 0 ELSE 1 END", cn);
                // The table name is prefixed with "dbo.", so only tables in that schema are
                // detected.
                cmd.Parameters.AddWithValue("@tb", "dbo." + tabla);
                cmd.Parameters.AddWithValue("@col", columna);
                return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
            }
            catch { return false; }
        }

        private static bool TablaExiste(string tabla)
        {
            try
            {
                using var cn = SqlConnectionFactory.OpenNew();
                using var cmd = new SqlCommand(
                    "SELECT CASE WHEN OBJECT_ID(@tb, 'U') IS NULL THEN 0 ELSE 1 END", cn);
                cmd.Parameters.AddWithValue("@tb", "dbo." + tabla);
                return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
            }
            catch { return false; }
        }

        private static void Avisar(IWin32Window? owner, string mensaje, MessageBoxIcon icono)
        {
            // With no owner the box is shown without a parent window and may appear behind the
            // active form.
            if (owner != null)
                XtraMessageBox.Show(owner, mensaje, "CFDI", MessageBoxButtons.OK, icono);
            else
                XtraMessageBox.Show(mensaje, "CFDI", MessageBoxButtons.OK, icono);
        }

        private static DialogResult Preguntar(IWin32Window? owner, string mensaje, string titulo)
        {
            return owner != null
                ? XtraMessageBox.Show(owner, mensaje, titulo, MessageBoxButtons.YesNo, MessageBoxIcon.Question)
                : XtraMessageBox.Show(mensaje, titulo, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
        }

        private sealed class DatosCfdi
        {
            public int IdDocumento;
            public string Folio = string.Empty;
            public string Uuid = string.Empty;
            public string Email = string.Empty;
            public string RutaXml = string.Empty;
            public string XmlTimbrado = string.Empty;
        }
    }
}
