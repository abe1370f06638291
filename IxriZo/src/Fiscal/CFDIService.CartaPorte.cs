using System;
using System.Diagnostics;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using Microsoft.Data.SqlClient;
using IxriZo.Core.Fiscal;
using IxriZo.Fiscal.Motor;
using IxriZo.Configuracion;
using IxriZo.Helpers;

namespace IxriZo.Fiscal
{
    /// <summary>
    /// Orquestador del proceso de timbrado fiscal
    /// Coordina: generación XML → PAC → archivos → base de datos
    /// </summary>
    internal sealed partial class CFDIService
    {
        // ═══════════════════════════════════════════════════════════════════
        //  Timbrado de traslado por Carta Porte standalone (movimientos
        //  internos, no ligada a factura). Toda la mecánica (ambiguas,
        //  resguardo, doble timbrado) es la de la factura; lo único
        //  distinto es el destino: el CFDI se guarda en dbo.CartaPorte (su
        //  UUID, su XML y estatus Timbrada), no en dbo.Facturas.
        // ═══════════════════════════════════════════════════════════════════

        /// <summary>
        /// ¿La URL de timbrado es un endpoint SOAP (.asmx y similares) en vez
        /// de un REST que aceptaría el XML crudo? El recordatorio menciona el
        /// «?wsdl» explícito; en la práctica un .asmx también delata SOAP.
        /// </summary>
        private static bool EsUrlSoap(string url)
        {
            if (string.IsNullOrWhiteSpace(url)) return false;
            // The match is by substring, case-insensitive, anywhere in the URL, including the
            // query string.
            return url.Contains("?wsdl", StringComparison.OrdinalIgnoreCase) ||
                   url.Contains(".asmx", StringComparison.OrdinalIgnoreCase) ||
                   url.Contains("/wsdl", StringComparison.OrdinalIgnoreCase) ||
                   url.Contains("servicio.do", StringComparison.OrdinalIgnoreCase);
        }

        private static async Task IntentarEnvioCorreoAutomaticoFactura(FacturaFiscalData factura, string uuid, string rutaXml, string rutaPdf)
        {
            // No setting or an unreadable configuration leaves automatic sending enabled. Only a
            // value judged false by EsVerdaderoConfig turns it off.
            if (!DebeEnviarCorreoAutomaticoAlTimbrar()) return;
            string correo = (factura.ReceptorEmail ?? string.Empty).Trim();
            // This is only a minimal shape check, an "@" and a "." in the address. Anything else
            // is skipped without an error.
            if (!EsCorreoValido(correo)) return;
            string identificador = factura.Serie + factura.Folio;
            string asunto = "Factura CFDI " + identificador + " - UUID " + uuid;
            string cuerpo =
                "<h2>Factura electrónica timbrada</h2>" +
                "<p>Se adjunta su CFDI correspondiente al folio <b>" + identificador + "</b>.</p>" +
                "<p><b>UUID:</b> " + uuid + "</p>" +
                $"<p><b>Total:</b> {factura.Total:N2} {factura.Moneda}</p>" +
                "<p>Adjuntos: XML y PDF.</p>";
            try
            {
                await IxriZo.Configuracion.ConfigCorreoFrm.EnviarCorreoAsync(
                    correo, asunto, cuerpo, "Factura", factura.IdFactura, identificador, rutaPdf, rutaXml);
            }
            catch
            {
                // El correo no debe bloquear la emisión fiscal.
            }
        }

        private static bool DebeEnviarCorreoAutomaticoAlTimbrar()
        {
            try
            {
                string valor = new ConfigService().Get("CFDI_ENVIAR_CORREO_AUTO");
                if (string.IsNullOrWhiteSpace(valor))
                    return true;
                return EsVerdaderoConfig(valor);
            }
            catch
            {
                return true;
            }
        }

        private static bool EsCorreoValido(string correo)
        {
            return !string.IsNullOrWhiteSpace(correo) &&
                   correo.Contains('@') &&
                   correo.Contains('.', StringComparison.Ordinal);
        }

        /// <summary>
        /// Si la factura va ligada a una Carta Porte, arma el complemento y lo
        /// inserta dentro de cfdi:Complemento antes del timbrado: UNA factura,
        /// UN UUID.
        /// </summary>
        /// <returns>
        /// Tupla: xml (posiblemente con el complemento), id de la Carta
        /// Porte que se está anexando (0 si la factura no lleva) y un error
        /// no nulo cuando esta factura SÍ lleva Carta Porte pero no se pudo
        /// armar su complemento: en ese caso no se timbra, porque el CFDI
        /// saldría sin complemento.
        /// </returns>
        private static (string xml, int idCartaPorte, string error) AgregarComplementoCartaPorte(
            int idFactura, string xmlPre)
        {
            int idCP;
            try
            {
                idCP = BuscarCartaPorteLigada(idFactura);
            }
            catch (Exception ex)
            {
                // No saber si esta factura lleva Carta Porte no se tolera:
                // si la consulta falla, se falla CERRADO y no se timbra.
                AppLogger.Error(
                    $"[CFDIService] Factura {idFactura}: no se pudo revisar su Carta Porte.", ex);
                return (xmlPre, 0,
                    "No se pudo revisar si esta factura lleva Carta Porte (" + ex.Message + "). " +
                    "No se timbró, para no emitirla sin su complemento; vuelva a intentarlo.");
            }
            // An id of 0 or less, which includes a NULL result or a missing table, means the
            // invoice carries no Carta Porte, so the XML goes out unchanged.
            if (idCP <= 0) return (xmlPre, 0, null); // la mayoría de las facturas no llevan Carta Porte

            try
            {
                // Every error from this point on blocks stamping. An invoice linked to a Carta
                // Porte must never be issued without its complement.
                var cp = IxriZo.CartaPorte.CartaPorteService.Cargar(idCP)
                         ?? throw new InvalidOperationException($"no se encontró la Carta Porte {idCP}");

                // Misma validación que el timbrado standalone: lo que haría
                // rechazar el PAC se dice AHORA.
                string faltantes = IxriZo.CartaPorte.CartaPorteService.ValidarParaTimbrar(cp);
                if (faltantes != null)
                    return (xmlPre, 0,
                        $"Esta factura lleva la Carta Porte {cp.Header.Folio} y le falta:" +
                        $"{Environment.NewLine}{faltantes}{Environment.NewLine}{Environment.NewLine}" +
                        "Corríjala en Carta Porte y vuelva a timbrar. No se timbró nada.");

                // IdCCP es obligatorio en el complemento: si falta, se
                // genera AHORA y queda grabado, para que un reintento use
                // el mismo.
                if (string.IsNullOrWhiteSpace(cp.Header.IdCCP))
                {
                    // The IdCCP is saved right away so a retry of this invoice reuses the same
                    // identifier.
                    cp.Header.IdCCP = IxriZo.CartaPorte.CartaPorteXmlBuilder.GenerarIdCCP();
                    IxriZo.CartaPorte.CartaPorteService.AsegurarIdCCP(idCP, cp.Header.IdCCP);
                }

                var doc = XDocument.Parse(xmlPre);
                IxriZo.CartaPorte.CartaPorteXmlBuilder.AgregarComplemento(doc, cp);
                AppLogger.Info($"[CFDIService] Complemento CartaPorte {cp.Header.Folio} (IdCCP={cp.Header.IdCCP}) adjuntado a la factura {idFactura}.");
                return (doc.ToString(SaveOptions.DisableFormatting), idCP, null);
            }
            catch (Exception ex)
            {
                AppLogger.Error($"[CFDIService] Factura {idFactura}: no se pudo armar su Carta Porte {idCP}.", ex);
                return (xmlPre, 0,
                    "No se pudo armar la Carta Porte de esta factura (" + ex.Message + "). " +
                    "No se timbró: corrija la Carta Porte o desligue la factura en Carta Porte si no la lleva.");
            }
        }

        /// <summary>
        /// Marca como Timbrada la Carta Porte ligada a la factura. Falla
        /// tolerada: la factura YA se timbró con su complemento; el estatus de
        /// la Carta Porte se corrige a mano y no se vuelve a timbrar.
        /// </summary>
        private static void MarcarCartaPorteTimbrada(int idCartaPorte, string uuid, string xml)
        {
            if (idCartaPorte <= 0) return;
            try
            {
                // Any failure here is only logged and not rethrown, because the invoice was
                // already issued with the complement.
                IxriZo.CartaPorte.CartaPorteService.MarcarTimbradaPorFactura(idCartaPorte, uuid, xml);
            }
            catch (Exception ex)
            {
                AppLogger.Error(
                    $"[CFDIService] Factura timbrada (UUID {uuid}) con la Carta Porte {idCartaPorte}, pero no se pudo marcarla " +
                    "como timbrada: márquela desde Carta Porte (no vuelva a timbrar la factura).", ex);
            }
        }

        /// <summary>
        /// Carta Porte ligada a la factura que todavía no se timbra. Criterio:
        /// la más reciente de la factura en estatus Borrador/Pendiente. Si la
        /// tabla no existe (bases que nunca corrieron el DDL), no hay Carta
        /// Porte ligada.
        /// </summary>
        private static int BuscarCartaPorteLigada(int idFactura)
        {
            using var cn = SqlConnectionFactory.OpenNew("BuscarCartaPorteLigada", "C:\\ixrizo-inst\\IxriZo\\Fiscal\\CFDIService.cs");
            using var cmd = new SqlCommand(@"
IF OBJECT_ID(N'dbo.CartaPorte', N'U') IS NOT NULL
    SELECT TOP 1 IdCartaPorte
    FROM dbo.CartaPorte
    WHERE IdFactura = @id
      AND Estatus IN ('Borrador','Pendiente')
    ORDER BY FechaCreacion DESC;", cn);
            cmd.Parameters.AddWithValue("@id", idFactura);
            object scalar = cmd.ExecuteScalar();
            // The query returns no row both when the table does not exist and when nothing
            // matches; both cases give 0.
            return scalar == null || scalar == DBNull.Value ? 0 : Convert.ToInt32(scalar);
        }

        /// <summary>
        /// Red de seguridad de notas de crédito. El CFDI se arma desde los
        /// conceptos de la factura origen, pero el abono al estado de cuenta
        /// usa el monto guardado; si divergen, se bloquea el timbrado. Falla
        /// tolerada: si no se puede comparar, no se bloquea.
        /// </summary>
        private static string DescuadreNotaCredito(int idFactura, string xmlPre)
        {
            try
            {
                // Elementos por el namespace del propio árbol, no por prefijo.
                var root = XDocument.Parse(xmlPre).Root;
                // If the note's Total is missing or cannot be read, the function returns null and
                // stamping is not blocked.
                if (!decimal.TryParse(root?.Attribute("Total")?.Value,
                        NumberStyles.Number, CultureInfo.InvariantCulture, out var totalNota))
                    return null;
                decimal retenido = 0;
                XNamespace ns = root.Name.Namespace;
                if (decimal.TryParse(root.Element(ns + "Impuestos")?.Attribute("TotalImpuestosRetenidos")?.Value,
                        NumberStyles.Number, CultureInfo.InvariantCulture, out var ret))
                    retenido = Math.Abs(ret);

                using var cn = SqlConnectionFactory.OpenNew("DescuadreNotaCredito", "C:\\ixrizo-inst\\IxriZo\\Fiscal\\CFDIService.NotaCredito.cs");
                using var cmd = new SqlCommand(
                    "SELECT ABS(ISNULL(Total,0)), LTRIM(RTRIM(ISNULL(CONVERT(NVARCHAR(30), Serie),'') + ISNULL(CONVERT(NVARCHAR(30), Folio),''))) FROM dbo.Facturas WHERE IdFactura = @id", cn);
                cmd.Parameters.AddWithValue("@id", idFactura);
                using var rd = cmd.ExecuteReader();
                if (!rd.Read()) return null;
                decimal totalGuardado = Convert.ToDecimal(rd.GetValue(0));
                string folioNota = rd.GetString(1);

                // Cuadra si coincide el total, o el total más las retenciones.
                if (Math.Abs(Math.Abs(totalNota) - totalGuardado) <= 0.01m) return null;
                // This covers the case where the stored amount is before withholdings. For
                // example, an XML Total of 1000 with 160 withheld matches a stored 1160.
                if (retenido > 0 && Math.Abs(Math.Abs(totalNota) + retenido - totalGuardado) <= 0.01m) return null;

                return $"No se timbra la nota de crédito {folioNota}: armada desde los conceptos de su factura saldría por {FormatoMoneda(Math.Abs(totalNota))} ante el SAT, pero se guardó —y se abonó al cliente— por {FormatoMoneda(totalGuardado)}. " +
                    "Timbrarla dejaría el estado de cuenta distinto del CFDI. Cancele esta nota (aún no está timbrada) y vuelva a generarla; si se repite, avise a soporte con este folio.";
            }
            catch (Exception ex)
            {
                AppLogger.Warn($"[CFDIService] No se pudo comparar el total de la nota {idFactura}: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Copia en disco del timbre fiscal en cuanto el PAC lo devuelve, ANTES de
        /// escribir en la base: el CFDI tiene validez fiscal desde que el PAC lo
        /// entrega, así que su XML íntegro se resguarda aunque el guardado en la
        /// base falle. Tolerante a fallas: un disco lleno no puede impedir emitir.
        /// </summary>
        private static string ResguardarTimbre(int idFactura, string documento, PACResponse pac)
        {
            try
            {
                AppLogger.Info($"[CFDIService] PAC timbró {documento} (Id {idFactura}): " +
                               $"UUID {pac.UUID}. Se resguarda antes de guardar en la base.");
                string carpeta = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "IxriZo", "timbres-resguardo");
                Directory.CreateDirectory(carpeta);
                // El documento (p.ej. «CT96», «F52») puede traer caracteres no
                // válidos en un nombre de archivo; se limpian.
                string soloLetras = string.Concat((documento ?? string.Empty).Split(Path.GetInvalidFileNameChars()));
                // The id and UUID make each file name unique, so a later stamp does not overwrite
                // an earlier one.
                string ruta = Path.Combine(carpeta, $"{idFactura}_{soloLetras}_{pac.UUID}.xml");
                File.WriteAllText(ruta, pac.XmlTimbrado ?? string.Empty, Encoding.UTF8);
                return ruta;
            }
            catch (Exception ex)
            {
                // Si el archivo de resguardo no se pudo escribir, el XML
                // timbrado va al log como salvavidas.
                AppLogger.Warn($"[CFDIService] No se pudo resguardar el timbre de {documento} (UUID {pac.UUID}): {ex.Message}. " +
                               "XML: " +
                               IxriZo.Core.Fiscal.RespuestaPacSoap.Recortar(pac.XmlTimbrado, 16000));
                return null;
            }
        }

        /// <summary>
        /// Timbra una Carta Porte STANDALONE: CFDI de Traslado (no factura)
        /// con su propio soporte contra el doble timbrado (resguardo /
        /// validación / CFDILog con TipoDocumento='CartaPorte') y guarda el
        /// UUID y el XML en la tabla CartaPorte. Falla del timbrado → la Carta
        /// Porte queda igual que antes: sin UUID, lista para reintentar.
        /// Punto de entrada que toma el lock por sesión sobre la Carta
        /// Porte (ver TimbrarTrasladoCartaPorteCore): dos corridas
        /// concurrentes podían dar DOS timbrados del mismo IdCartaPorte.
        /// </summary>
        public async Task<CFDIProcessResult> TimbrarTrasladoCartaPorte(int idCartaPorte)
        {
            // The lock is owned by this connection's session, so it lasts exactly as long as the
            // using block: it is released when the connection closes, after the core method
            // returns or throws. Closing this connection earlier would let a second run stamp the
            // same Carta Porte.
            using var candado = SqlConnectionFactory.OpenNew("TimbrarTrasladoCartaPorte", "C:\\ixrizo-inst\\IxriZo\\Fiscal\\CFDIService.Traslado.cs");
            {
                using var cmd = new SqlCommand(@"
DECLARE @r INT;
EXEC @r = sp_getapplock @Resource = @res, @LockMode = 'Exclusive', @LockOwner = 'Session', @LockTimeout = 3000;
SELECT @r;", candado);
                cmd.Parameters.AddWithValue("@res", $"IxriZo-Timbrar-CartaPorte-{idCartaPorte}");
                // sp_getapplock returns a negative value on timeout, deadlock or error. After 3000
                // ms of waiting, the other run is assumed to still be stamping, and nothing is
                // sent to the PAC.
                if (Convert.ToInt32(cmd.ExecuteScalar()) < 0)
                    return Falla(idCartaPorte,
                        "Esta Carta Porte se está timbrando en este momento desde otra caja o en otra ventana. " +
                        "Espere unos segundos y vuelva a consultarla.");

                return await TimbrarTrasladoCartaPorteCore(idCartaPorte);
            }
        }

        private async Task<CFDIProcessResult> TimbrarTrasladoCartaPorteCore(int idCartaPorte)
        {
            var cp = IxriZo.CartaPorte.CartaPorteService.Cargar(idCartaPorte);
            if (cp == null) return Falla(idCartaPorte, "No se encontró la Carta Porte.");
            string doc = cp.Header.Folio;

            if (string.Equals(cp.Header.Estatus, "Timbrada", StringComparison.OrdinalIgnoreCase))
                return Falla(idCartaPorte, $"La Carta Porte {doc} ya está timbrada (UUID {cp.Header.UUID}).");
            // A Carta Porte linked to an invoice is stamped only as part of that invoice's
            // complement.
            if (cp.Header.IdFactura is > 0)
                return Falla(idCartaPorte, $"La Carta Porte {doc} va ligada a una factura: se timbra DENTRO de esa factura, no como traslado.");

            // El validador del armado: lo que haría rechazar el PAC se dice
            // ANTES de gastar una petición al PAC, y en lenguaje humano.
            string faltantes = IxriZo.CartaPorte.CartaPorteService.ValidarParaTimbrar(cp);
            if (faltantes != null) return Falla(idCartaPorte, $"A la Carta Porte {doc} le falta:{Environment.NewLine}{faltantes}");

            var sw = Stopwatch.StartNew();
            // Doble timbrado: mismo xml pendiente, o timbre que quedó sin guardar.
            var (pendiente, uuidSinGuardar, xmlSinGuardar) = IntentoSinCerrar(idCartaPorte);
            // A UUID already recorded in CFDILog means the PAC stamped this Carta Porte but the
            // database update failed. That stamp is saved now, with no new request to the PAC. No
            // disk copy is made because the stamped XML is already stored in the log.
            if (!string.IsNullOrWhiteSpace(uuidSinGuardar))
            {
                AppLogger.Info($"[CFDIService] Carta Porte {doc}: se guarda el timbre {uuidSinGuardar} que quedó sin guardar.");
                return GuardarTimbreTraslado(idCartaPorte, doc, pendiente ?? string.Empty,
                    new PACResponse { UUID = uuidSinGuardar, XmlTimbrado = xmlSinGuardar ?? string.Empty }, sw, resguardar: false);
            }

            string xmlParaPAC;
            // The exact XML from the ambiguous attempt is resent so that, if it was already
            // stamped, the PAC can recognise it as the same document instead of stamping a second
            // one.
            if (pendiente != null)
            {
                xmlParaPAC = pendiente;
                AppLogger.Info($"[CFDIService] Carta Porte {doc}: el intento anterior quedó sin respuesta del PAC; se reenvía el MISMO XML.");
            }
            else
            {
                var datos = new IxriZo.Core.Fiscal.CfdiTrasladoXml.Datos(
                    _config.RFC, _config.RazonSocial, _config.RegimenFiscal,
                    !string.IsNullOrWhiteSpace(_config.LugarExpedicion) ? _config.LugarExpedicion : ObtenerLugarExpedicionDesdeConfiguracion(),
                    doc, HorarioSistema.Ahora(),
                    cp.Mercancias.Select(m => new IxriZo.Core.Fiscal.CfdiTrasladoXml.Concepto(
                        m.BienesTransp, m.Cantidad, m.ClaveUnidad, m.Descripcion)).ToList(),
                    _config.CodigoPostalFiscal);
                string faltaET = IxriZo.Core.Fiscal.CfdiTrasladoXml.Falta(datos);
                if (faltaET != null) return Falla(idCartaPorte, faltaET);

                // IdCCP es obligatorio en el complemento: si falta, se genera
                // aquí, ANTES de armar el complemento, y queda grabado.
                if (string.IsNullOrWhiteSpace(cp.Header.IdCCP))
                {
                    cp.Header.IdCCP = IxriZo.CartaPorte.CartaPorteXmlBuilder.GenerarIdCCP();
                    IxriZo.CartaPorte.CartaPorteService.AsegurarIdCCP(idCartaPorte, cp.Header.IdCCP);
                }
                var doc40 = IxriZo.Core.Fiscal.CfdiTrasladoXml.Construir(datos, _sellador.NumeroCertificado(), _sellador.CertificadoBase64());
                // El complemento CartaPorte va dentro de cfdi:Complemento.
                IxriZo.CartaPorte.CartaPorteXmlBuilder.AgregarComplemento(doc40, cp);
                string xmlArmado;
                // StringWriter would write encoding="utf-16" in the declaration, which does not
                // match the UTF-8 text that is sent.
                using (var sw8 = new Utf8Escritor()) // la declaración dice UTF-8, no el UTF-16 de StringWriter
                {
                    doc40.Save(sw8, SaveOptions.DisableFormatting);
                    xmlArmado = sw8.ToString();
                }
                try
                {
                    // SOAP endpoints receive the XML unsigned here. For every other URL, the
                    // signature is added before sending.
                    xmlParaPAC = EsUrlSoap(_config.UrlPACTimbrado) ? xmlArmado : _sellador.FirmarXml(xmlArmado);
                }
                catch (Exception exSello)
                {
                    AppLogger.Error($"[CFDIService] Carta Porte {doc}: no se pudo firmar.", exSello);
                    return Falla(idCartaPorte, "No se pudo firmar el traslado con el certificado (CSD): " + exSello.Message + ". Revise «Validar sellos» en Factura Electrónica.");
                }
            }

            PACResponse pacResponse;
            try
            {
                pacResponse = await _pacService.TimbrarAsync(xmlParaPAC);
            }
            catch (Exception ex) when (TimbradoAmbiguo.EsAmbiguo(ex))
            {
                string mensajeTraslado = TimbradoAmbiguo.MensajeSinRespuesta(doc, ex.Message);
                InsertarCFDILog(TipoLogCartaPorte, idCartaPorte, doc, xmlParaPAC, false, string.Empty, string.Empty,
                    mensajeTraslado,
                    sw.ElapsedMilliseconds, "AMBIGUO");
                return Falla(idCartaPorte, mensajeTraslado);
            }
            catch (Exception ex)
            {
                // A rejected resend is also logged as AMBIGUO because the first attempt may still
                // have been stamped. A rejection of a brand-new XML is logged as an ordinary
                // failure, so the next run builds a fresh XML.
                var msgTraslado = pendiente != null
                    ? $"El PAC rechazó el reenvío del traslado {doc}: {ex.Message}. Si el primer intento SÍ se timbró, búsquelo por su " +
                      "folio en el portal del PAC; si no aparece y ya no se puede reenviar (por ejemplo, pasaron 72 horas), elimine esta Carta Porte y genere otra."
                    : $"El PAC rechazó el traslado {doc}: {ex.Message}";
                InsertarCFDILog(TipoLogCartaPorte, idCartaPorte, doc, xmlParaPAC, false, string.Empty, string.Empty,
                    msgTraslado,
                    sw.ElapsedMilliseconds, pendiente != null ? "AMBIGUO" : null);
                return Falla(idCartaPorte, msgTraslado);
            }

            return GuardarTimbreTraslado(idCartaPorte, doc, xmlParaPAC, pacResponse, sw, resguardar: true);
        }

        /// <summary>
        /// Guarda el timbre de un traslado STANDALONE en la Carta Porte, con
        /// el mismo endurecimiento que la factura: resguardo en disco antes
        /// del UPDATE, UPDATE que no pisa una Carta Porte ya timbrada y
        /// registro en CFDILog del resultado.
        /// </summary>
        private CFDIProcessResult GuardarTimbreTraslado(
            int idCartaPorte, string doc, string xmlParaPAC, PACResponse pac,
            Stopwatch sw, bool resguardar)
        {
            // The disk copy is written before the UPDATE so the stamped XML survives even if the
            // database write fails.
            string rutaResguardo = resguardar ? ResguardarTimbre(idCartaPorte, doc, pac) : null;
            // A UUID without a TimbreFiscalDigital still counts as stamped: the status and UUID
            // are saved, XmlTimbre is left NULL, and the result carries a warning.
            bool xmlTimbradoValido = TimbradoAmbiguo.TieneTimbreFiscal(pac.XmlTimbrado);
            try
            {
                using var cn = SqlConnectionFactory.OpenNew("GuardarTimbreTraslado", "C:\\ixrizo-inst\\IxriZo\\Fiscal\\CFDIService.Traslado.cs");
                using var cmd = new SqlCommand(@"
UPDATE dbo.CartaPorte
   SET Estatus = 'Timbrada', UUID = @uuid, XmlTimbre = @xml, FechaTimbrado = " + HorarioSistema.SqlAhora() + @"
 WHERE IdCartaPorte = @id AND Estatus <> 'Timbrada'", cn);
                cmd.Parameters.AddWithValue("@id", idCartaPorte);
                cmd.Parameters.AddWithValue("@uuid", pac.UUID ?? string.Empty);
                cmd.Parameters.AddWithValue("@xml", xmlTimbradoValido ? (object)pac.XmlTimbrado : DBNull.Value);
                if (cmd.ExecuteNonQuery() == 0)
                    throw new InvalidOperationException("la Carta Porte ya aparecía como timbrada");
            }
            catch (Exception ex)
            {
                // El PAC ya timbró, pero el timbre quedó sin guardar en la
                // base: por eso existe el resguardo en disco de arriba.
                string queDeboCuando = TimbradoAmbiguo.MensajeTimbradoSinGuardar(doc, pac.UUID ?? string.Empty, rutaResguardo, ex.Message);
                AppLogger.Error("[CFDIService] " + queDeboCuando, ex);
                // El intento queda en CFDILog como ambiguo, con el UUID y el
                // XML timbrado, para guardarlo en el siguiente intento.
                InsertarCFDILog(TipoLogCartaPorte, idCartaPorte, doc, xmlParaPAC, false,
                    pac.UUID ?? string.Empty, pac.XmlTimbrado ?? string.Empty, queDeboCuando,
                    sw.ElapsedMilliseconds, "AMBIGUO");
                return Falla(idCartaPorte, queDeboCuando);
            }

            InsertarCFDILog(TipoLogCartaPorte, idCartaPorte, doc, xmlParaPAC, true,
                pac.UUID ?? string.Empty,
                xmlTimbradoValido ? pac.XmlTimbrado : string.Empty,
                xmlTimbradoValido
                    ? string.Empty
                    : "El PAC devolvió el UUID sin el XML timbrado (falta el TimbreFiscalDigital).",
                sw.ElapsedMilliseconds);

            return new CFDIProcessResult
            {
                Exitoso = true,
                UUID = pac.UUID,
                XmlTimbrado = xmlTimbradoValido ? pac.XmlTimbrado : string.Empty,
                Error = xmlTimbradoValido ? null
                    : "El PAC devolvió el UUID " + pac.UUID + " SIN el XML timbrado: descárguelo del portal del PAC antes de entregarlo al operador."
            };
        }

        /// <summary>
        /// Intento de traslado sin cerrar, igual que para la factura: entre
        /// los intentos ambiguos sin éxito posterior, primero el que ya trae
        /// UUID (timbre sin guardar); si no, el XML pendiente más antiguo.
        /// </summary>
        private static (string xmlPendiente, string uuidSinGuardar, string xmlSinGuardar) IntentoSinCerrar(int idCartaPorte)
        {
            if (!TablaExiste("dbo.CFDILog")) return (null, null, null);
            using var cn = SqlConnectionFactory.OpenNew("IntentoSinCerrar", "C:\\ixrizo-inst\\IxriZo\\Fiscal\\CFDIService.Traslado.cs");
            using var cmd = new SqlCommand(@"
SELECT TOP 1 l.XmlEnviado, ISNULL(l.UUID, ''), ISNULL(CONVERT(NVARCHAR(MAX), l.XmlTimbrado), '')
  FROM dbo.CFDILog l
 WHERE l.TipoDocumento = @tipo AND l.IdDocumento = @id AND l.CodigoError = @amb
   AND NULLIF(l.XmlEnviado, '') IS NOT NULL
   AND NOT EXISTS (SELECT 1 FROM dbo.CFDILog x
                    WHERE x.TipoDocumento = @tipo AND x.IdDocumento = @id AND x.Exitoso = 1)
 ORDER BY CASE WHEN NULLIF(l.UUID, '') IS NULL THEN 1 ELSE 0 END, l.FechaPeticion ASC", cn);
            cmd.Parameters.AddWithValue("@tipo", TipoLogCartaPorte);
            cmd.Parameters.AddWithValue("@id", idCartaPorte);
            cmd.Parameters.AddWithValue("@amb", "AMBIGUO");
            using var rd = cmd.ExecuteReader();
            if (!rd.Read()) return (null, null, null);
            string xml = rd.IsDBNull(0) ? null : rd.GetString(0);
            string uuid = rd.GetString(1);
            string xmlTimbrado = rd.GetString(2);
            return (string.IsNullOrEmpty(xml) ? null : xml,
                    uuid.Length > 0 ? uuid : null,
                    xmlTimbrado.Length > 0 ? xmlTimbrado : null);
        }

        /// <summary>
        /// IdFactura is always 0 here because the failure belongs to a Carta Porte, not an invoice.
        /// </summary>
        private static CFDIProcessResult Falla(int idCartaPorte, string error)
            => new CFDIProcessResult { Exitoso = false, IdFactura = 0, Error = error };

        // ── Auxiliares del motor de impuestos del concepto ─────────

        internal static string Norm(string s) => (s ?? string.Empty).Trim().ToUpperInvariant();

        /// <summary>
        /// An exempt concept counts as carrying VAT even though it has no rate.
        /// </summary>
        internal static bool ConIva(ConceptoFiscalData c)
            => c.TasaTrasladoIva.HasValue || c.EsExento;

        /// <summary>Mismo tratamiento de impuestos: tasas de IVA e IEPS, cuota, tipo de factor y exento.</summary>
        internal static bool MismoImpuesto(ConceptoFiscalData a, ConceptoFiscalData b)
            => a.TasaTrasladoIva == b.TasaTrasladoIva && a.TasaTrasladoIeps == b.TasaTrasladoIeps &&
               a.IepsCuota == b.IepsCuota && string.Equals(a.IepsTipoFactor, b.IepsTipoFactor, StringComparison.OrdinalIgnoreCase) &&
               a.EsExento == b.EsExento;

        /// <summary>
        /// NumberStyles.Any also accepts currency symbols and thousands separators, for example
        /// "1,234.5".
        /// </summary>
        internal static decimal? DecimalInvariante(string s)
        {
            // Cultura invariante; null si el texto no es un número.
            return decimal.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out var d) ? d : (decimal?)null;
        }

        internal static string FormatoMoneda(decimal v) => "$" + v.ToString("N2", CultureInfo.InvariantCulture);

        // ── Auxiliares de la emisión ─────────────────

        /// <summary>StringWriter que declara UTF-8 sin BOM: el de base declara UTF-16 en el XML guardado.</summary>
        private sealed class Utf8Escritor : StringWriter
        {
            /// <summary>
            /// Passing false leaves out the BOM, so the text starts directly with the XML
            /// declaration.
            /// </summary>
            public override Encoding Encoding => new UTF8Encoding(false);
        }
    }

    /// <summary>El folio fiscal devuelto por el PAC ya estaba registrado en otro documento.</summary>
    internal sealed class CfdiUuidDuplicadoException : InvalidOperationException
    {
        public CfdiUuidDuplicadoException(string mensaje) : base(mensaje) { }
    }
}
