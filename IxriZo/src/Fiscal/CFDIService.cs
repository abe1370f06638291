/*
 * Stamps invoices, credit notes and payment complements through the PAC. Each public flow checks
 * the till and certificate configuration, reads the document from the database, and rejects
 * related UUIDs that the issuer review does not allow. It then builds the XML with CFDIXmlBuilder,
 * signs it locally with CfdiSellador unless the PAC URL is SOAP, and sends it through PACService.
 * Once a UUID comes back, the database write comes before the XML file, PDF and email, and
 * failures in those later steps are only logged. If a failure happens after the PAC may have
 * stamped, it is reported as an ambiguous or unsaved stamp carrying the UUID when one is known, so
 * the cashier is warned instead of retrying blindly.
 */
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Microsoft.Data.SqlClient;
using IxriZo.Helpers;

namespace IxriZo.Fiscal;

internal sealed partial class CFDIService
{
    /// <summary>
    /// The same config instance goes to the sealer and the PAC client. Its RFC, business name and
    /// tax regime are read once, at construction, into the issuer given to the XML builder.
    /// </summary>
    private readonly FiscalConfig _config;
    private readonly CFDIXmlBuilder _xmlBuilder;
    private readonly CfdiSellador _sellador;
    private readonly PACService _pacService;

    /// <summary>
    /// Log type label kept alongside the "Factura" and "ComplementoPago" labels that this class
    /// passes to InsertarCFDILog.
    /// </summary>
    internal const string TipoLogCartaPorte = "CartaPorte";

    /// <summary>
    /// Delegates to the main constructor with a newly constructed FiscalConfig, so every setting
    /// comes from that config's parameterless constructor.
    /// </summary>
    public CFDIService()
        : this(new FiscalConfig())
    {
    }

    public CFDIService(FiscalConfig config)
    {
        _config = config;
        // The three issuer strings are read here and handed over as values, so the XML builder
        // keeps the RFC, name and regime that the config held when the service was created.
        _xmlBuilder = new CFDIXmlBuilder(new EmisorCfdi(config.RFC, config.RazonSocial, config.RegimenFiscal));
        _sellador = new CfdiSellador(config);
        _pacService = new PACService(config);
    }

    /// <summary>
    /// Stamps one invoice or credit note by id and reports the outcome as a CFDIProcessResult
    /// instead of throwing. Early returns, both before and inside the try, write no log row. Any
    /// exception after the try starts goes to the outer catch, which logs it and returns a failed
    /// result. That includes the TimbradoAmbiguoException raised inside, whose UUID is passed on.
    /// </summary>
    public async Task<CFDIProcessResult> TimbrarFactura(int facturaId)
    {
        // Checked in this order: till enabled, configuration complete, certificate reachable. The
        // first failing check is the only error returned.
        if (!_config.FacturaHabilitadaCaja)
        {
            return new CFDIProcessResult { Exitoso = false, IdFactura = facturaId, Error = "La facturación está deshabilitada en esta caja." };
        }

        if (!_config.EstaConfigurado)
        {
            return new CFDIProcessResult { Exitoso = false, IdFactura = facturaId, Error = "Configuración CFDI incompleta." };
        }

        // A non-null string is the message shown to the cashier; null lets the flow continue.
        var errorCsd = ValidarCsdAccesible();
        if (errorCsd != null)
        {
            return new CFDIProcessResult { Exitoso = false, IdFactura = facturaId, Error = errorCsd };
        }

        var sw = System.Diagnostics.Stopwatch.StartNew();
        // Declared outside the try so the catch can name the document by series and folio once it
        // has been read. If reading itself failed, the catch falls back to the numeric id. The XML
        // stays empty in the log when the failure comes before the XML is built.
        FacturaFiscalData? facturaParaLog = null;
        string xmlParaLog = string.Empty;
        try
        {
            // Runs before the invoice is read; if it throws, the outer catch logs the attempt with
            // the numeric id.
            AsegurarAlmacenamientoXmlTimbrado();
            var factura = LeerDatosFactura(facturaId);
            facturaParaLog = factura;

            // Un RFC inválido hace que el PAC rechace el comprobante: se detiene antes de timbrar.
            if (!IxriZo.Helpers.RfcValidator.EsValido(factura.ReceptorRFC))
            {
                return new CFDIProcessResult
                {
                    Exitoso = false,
                    IdFactura = facturaId,
                    IdVenta = factura.IdVenta,
                    Error = $"RFC del receptor inválido: '{factura.ReceptorRFC}'. Corrija el RFC del cliente (12 o 13 caracteres) antes de timbrar."
                };
            }

            // Veto emisor↔documento antes de timbrar, sobre los UUIDs leídos de la BD (nunca del XML):
            // la nota de crédito debe ligarse a la factura de ESTE emisor y la Global 'No identificado'.
            if (factura.UuidsRelacionados.Count > 0)
            {
                // Type "E" is checked as a credit note. Any other type with related UUIDs, for
                // example an "I" invoice, is checked under the global-invoice rule.
                var tipoDocumento = string.Equals(factura.TipoDeComprobante, "E", StringComparison.OrdinalIgnoreCase)
                    ? IxriZo.Core.Fiscal.DocumentoConEmisor.NotaCredito
                    : IxriZo.Core.Fiscal.DocumentoConEmisor.FacturaGlobal;
                // The review gets this issuer's RFC and the UUIDs read from the database. When
                // Permite is false, Motivo becomes the returned error and nothing is sent to the
                // PAC.
                var rev = EmisorFacturaRepo.RevisarRelacionados(tipoDocumento, _config.RFC, factura.UuidsRelacionados);
                if (!rev.Permite)
                {
                    return new CFDIProcessResult { Exitoso = false, IdFactura = facturaId, IdVenta = factura.IdVenta, Error = rev.Motivo };
                }
            }

            // The certificate number and Base64 certificate are embedded even when the XML will
            // later go unsigned to a SOAP PAC.
            var xmlSinSello = _xmlBuilder.ConstruirXmlConXDocument(
                factura,
                _sellador.NumeroCertificado(),
                _sellador.CertificadoBase64());

            // Returns the possibly extended XML, the id of the linked bill of lading and an error.
            // The id is kept so both stamping paths can mark that record as stamped, and a
            // non-null error stops the flow before the PAC is called.
            var agregarCPResult = AgregarComplementoCartaPorte(factura.IdFactura, xmlSinSello);
            xmlSinSello = agregarCPResult.xml;
            var idCartaPorteLigada = agregarCPResult.idCartaPorte;
            var errorCP = agregarCPResult.error;
            if (errorCP != null)
            {
                return new CFDIProcessResult { Exitoso = false, IdFactura = facturaId, IdVenta = factura.IdVenta, Error = errorCP };
            }

            // From here on, the log stores the XML as built, with any added complement but without
            // a seal.
            xmlParaLog = xmlSinSello;
            // Saved with the "pre" suffix before the credit-note check, so a diagnostic copy
            // exists even when that check rejects the document.
            GuardarXmlDiagnostico(factura, xmlSinSello, "pre");

            // Credit notes only: a non-null message from DescuadreNotaCredito is returned as the
            // error before the XML is signed or sent.
            if (string.Equals(factura.TipoDeComprobante, "E", StringComparison.OrdinalIgnoreCase))
            {
                var descuadre = DescuadreNotaCredito(factura.IdFactura, xmlSinSello);
                if (descuadre != null)
                {
                    return new CFDIProcessResult { Exitoso = false, IdFactura = facturaId, IdVenta = factura.IdVenta, Error = descuadre };
                }
            }
            string xmlAEnviar;
            // Con PAC SOAP se envía el XML sin sellar: el PAC firma internamente.
            if (EsUrlSoap(_config.UrlPACTimbrado))
            {
                xmlAEnviar = xmlSinSello;
            }
            else
            {
                // If signing throws, the catch block below either returns a result or throws; it
                // never falls through. The main PAC call further down therefore only ever runs
                // with a signed XML.
                try
                {
                    xmlAEnviar = _sellador.FirmarXml(xmlSinSello);
                }
                catch (Exception exFirma)
                {
                    // Si la firma local falla, se guarda un XML de diagnóstico y se reintenta
                    // enviando el XML sin sello al PAC.
                    var rutaXmlError = GuardarXmlDiagnostico(factura, xmlSinSello, "error_sin_sello");
                    // Filled as soon as the PAC answers, so if a later step throws, the catch
                    // knows a stamp exists and raises it as ambiguous with this UUID.
                    var uuidPreSello = string.Empty;
                    try
                    {
                        var pacPreSello = await _pacService.TimbrarAsync(xmlSinSello);
                        uuidPreSello = pacPreSello.UUID ?? string.Empty;
                        // Same folder and file-name scheme as the main path: series, folio, "_"
                        // and UUID. For example, series A, folio 15 and UUID X give A15_X.xml and
                        // A15_X.pdf.
                        var carpetaPreSelloXml = ObtenerCarpetaSalida(factura.Fecha, _config.RutaXml);
                        var carpetaPreSelloPdf = ObtenerCarpetaSalida(factura.Fecha, _config.RutaPdf);
                        var nombreArchivoBaseFactura = factura.Serie + factura.Folio + "_" + pacPreSello.UUID;
                        var rutaXmlFactura = Path.Combine(carpetaPreSelloXml, nombreArchivoBaseFactura + ".xml");
                        var rutaPdfFactura = Path.Combine(carpetaPreSelloPdf, nombreArchivoBaseFactura + ".pdf");
                        try
                        {
                            // A failed disk write is only logged; the database write below still
                            // runs.
                            File.WriteAllText(rutaXmlFactura, pacPreSello.XmlTimbrado, Encoding.UTF8);
                        }
                        catch (Exception ioEx)
                        {
                            AppLogger.Warn($"[CFDIService] Timbrado OK (UUID {pacPreSello.UUID}) pero no se pudo guardar el XML en '{rutaXmlFactura}': {ioEx.Message}");
                        }
                        // PDF bytes start empty; the PDF is generated after this write and stored
                        // separately through ActualizarPdfTimbradoFactura.
                        PersistirTimbrado(
                            factura.IdFactura,
                            pacPreSello.UUID,
                            pacPreSello.XmlTimbrado,
                            rutaXmlFactura,
                            rutaPdfFactura,
                            Array.Empty<byte>());
                        MarcarCartaPorteTimbrada(
                            idCartaPorteLigada,
                            pacPreSello.UUID,
                            pacPreSello.XmlTimbrado);
                        // PDF failures are logged, not returned, so the result stays successful
                        // without a PDF.
                        try
                        {
                            var pdf = GenerarPdfFacturaConPlantilla(rutaPdfFactura, factura.IdFactura);
                            ActualizarPdfTimbradoFactura(factura.IdFactura, pdf);
                        }
                        catch (Exception pdfEx)
                        {
                            AppLogger.Warn($"[CFDIService] Timbrado OK (UUID {pacPreSello.UUID}) pero no se pudo generar/guardar el PDF: {pdfEx.Message}");
                        }
                        return new CFDIProcessResult
                        {
                            Exitoso = true,
                            IdFactura = factura.IdFactura,
                            IdVenta = factura.IdVenta,
                            UUID = pacPreSello.UUID,
                            XmlTimbrado = pacPreSello.XmlTimbrado,
                            RutaXml = rutaXmlFactura,
                            RutaPdf = rutaPdfFactura
                        };
                    }
                    catch (Exception exSinSello)
                    {
                        // Both messages and the diagnostic path go to the error log. The three
                        // throws that follow run from most to least evidence of a live stamp. Only
                        // the last one, a plain InvalidOperationException, is logged by the outer
                        // catch without the AMBIGUO code.
                        AppLogger.Error(
                            "[CFDIService] Firma falló y el reintento PAC sin sello también. " +
                            $"Firma: {exFirma.Message} | PAC: {exSinSello.Message} | Diagnóstico: {rutaXmlError}",
                            exSinSello);
                        // Como en el camino principal: el duplicado y la doble asignación ya traen su aviso.
                        if (exSinSello is CfdiUuidDuplicadoException or IxriZo.Core.Fiscal.TimbradoAmbiguoException) throw;
                        if (uuidPreSello.Length > 0)
                        {
                            // El PAC ya timbró: se trata como timbrado posible, con su UUID.
                            throw new IxriZo.Core.Fiscal.TimbradoAmbiguoException(
                                $"El PAC timbró {factura.Serie + factura.Folio} (UUID {uuidPreSello}), pero no se completó el guardado: {exSinSello.Message}. " +
                                "NO lo vuelva a timbrar; avise a soporte con el UUID.",
                                uuidPreSello,
                                exSinSello);
                        }
                        // No UUID was received on this path. A failure that EsAmbiguo flags still
                        // becomes an ambiguous exception, with a null UUID.
                        if (IxriZo.Core.Fiscal.TimbradoAmbiguo.EsAmbiguo(exSinSello))
                        {
                            throw new IxriZo.Core.Fiscal.TimbradoAmbiguoException(
                                IxriZo.Core.Fiscal.TimbradoAmbiguo.MensajeSinRespuesta(factura.Serie + factura.Folio, exSinSello.Message),
                                null,
                                exSinSello);
                        }
                        throw new InvalidOperationException(
                            "No se pudo timbrar la factura: falló la firma del XML y el reintento con el PAC. " +
                            "Se guardó un XML de diagnóstico para soporte. Verifique el certificado (CSD) y la conexión con el PAC.",
                            exSinSello);
                    }
                }
            }

            // Series plus folio, for example "A" and "15" give "A15", names the document in the
            // ambiguous messages and the log.
            var documento = factura.Serie + factura.Folio;
            PACResponse response;
            try
            {
                // Only exceptions that EsAmbiguo flags are wrapped. Any other exception from the
                // PAC reaches the outer catch as an ordinary failure with no UUID.
                response = await _pacService.TimbrarAsync(xmlAEnviar);
            }
            catch (Exception ex) when (IxriZo.Core.Fiscal.TimbradoAmbiguo.EsAmbiguo(ex))
            {
                // El PAC pudo haber timbrado y se perdió la respuesta (timeout/caída de red).
                // No se sabe si hay un timbre vivo en el SAT → alerta ruidosa, NUNCA un Error limpio.
                throw new IxriZo.Core.Fiscal.TimbradoAmbiguoException(
                    IxriZo.Core.Fiscal.TimbradoAmbiguo.MensajeSinRespuesta(documento, ex.Message),
                    null,
                    ex);
            }
            // The PAC response is saved through ResguardarTimbre before any database write. Its
            // returned path is quoted in the message if persistence then fails.
            var rutaResguardo = ResguardarTimbre(factura.IdFactura, documento, response);
            // Decides the rest of the flow: without the stamp, only the UUID is stored and the
            // method returns before writing the XML file, the PDF or the email.
            var tieneTimbre = IxriZo.Core.Fiscal.TimbradoAmbiguo.TieneTimbreFiscal(response.XmlTimbrado);

            var carpetaXml = ObtenerCarpetaSalida(factura.Fecha, _config.RutaXml);
            var carpetaPdf = ObtenerCarpetaSalida(factura.Fecha, _config.RutaPdf);
            var nombreArchivoBase = factura.Serie + factura.Folio + "_" + response.UUID;
            var rutaXml = Path.Combine(carpetaXml, nombreArchivoBase + ".xml");
            var rutaPdf = Path.Combine(carpetaPdf, nombreArchivoBase + ".pdf");

            try
            {
                // The database write comes first. An empty XML is passed when the response lacks
                // the stamp, so only the UUID is kept.
                PersistirTimbrado(
                    factura.IdFactura,
                    response.UUID,
                    tieneTimbre ? response.XmlTimbrado : string.Empty,
                    rutaXml,
                    rutaPdf,
                    Array.Empty<byte>());
            }
            catch (Exception exPer) when (exPer is not CfdiUuidDuplicadoException && exPer is not IxriZo.Core.Fiscal.TimbradoAmbiguoException)
            {
                // El PAC ya timbró pero no se pudo guardar en la BD: se trata como timbrado posible,
                // con el aviso reconocible del resguardo que sí se logró escribir.
                throw new IxriZo.Core.Fiscal.TimbradoAmbiguoException(
                    IxriZo.Core.Fiscal.TimbradoAmbiguo.MensajeTimbradoSinGuardar(documento, response.UUID, rutaResguardo, exPer.Message),
                    response.UUID,
                    exPer);
            }

            // Runs only after the invoice row is saved, with the same XML choice as
            // PersistirTimbrado. An exception here goes to the outer catch, which logs it as a
            // plain failure with no UUID.
            MarcarCartaPorteTimbrada(
                idCartaPorteLigada,
                response.UUID,
                tieneTimbre ? response.XmlTimbrado : string.Empty);

            if (!tieneTimbre)
            {
                // El PAC respondió con el UUID pero sin el TimbreFiscalDigital ("timbrado inconsistente"):
                // el UUID YA quedó guardado, pero no hay XML timbrado completo para el SAT, así que NO se
                // generan PDF ni se envía correo hasta que se obtenga el XML timbrado íntegro del portal
                // del PAC. Se registra como ERROR y se le informa al cajero.
                sw.Stop();
                var msgInconsistente = $"El PAC devolvió el UUID {response.UUID} de {documento} SIN el XML timbrado (falta el " +
                    "TimbreFiscalDigital). Se guardó el UUID; no se generó el XML, el PDF ni el correo: descargue el XML timbrado " +
                    "del portal del PAC antes de entregarlo.";
                AppLogger.Error("[CFDIService] " + msgInconsistente);
                // Logged with exitoso true and the warning in the error column, so the row shows
                // both that a UUID exists and that the stamped XML is still missing.
                InsertarCFDILog(
                    "Factura",
                    factura.IdFactura,
                    documento,
                    xmlParaLog,
                    exitoso: true, // UUID obtenido y guardado (con aviso)
                    uuid: response.UUID,
                    xmlTimbrado: string.Empty,
                    error: msgInconsistente,
                    tiempoMs: sw.ElapsedMilliseconds);
                // Exitoso is true while Error is also filled, so callers must read Error even on
                // success to show the warning. XmlTimbrado and both file paths are left unset.
                return new CFDIProcessResult
                {
                    Exitoso = true,
                    IdFactura = factura.IdFactura,
                    IdVenta = factura.IdVenta,
                    UUID = response.UUID,
                    Error = msgInconsistente
                };
            }

            try
            {
                File.WriteAllText(rutaXml, response.XmlTimbrado, Encoding.UTF8);
            }
            catch (Exception ioEx)
            {
                // El UUID y el XML timbrado ya están en BD; el disco es respaldo, no bloquea éxito.
                AppLogger.Warn($"[CFDIService] Timbrado OK (UUID {response.UUID}) pero no se pudo guardar el XML en '{rutaXml}': {ioEx.Message}");
            }

            // El PDF se genera con la plantilla y se guarda en la BD. Si la generación falla, NO se
            // revierte el timbrado (el UUID y el XML son lo que cuenta ante el SAT); el PDF se puede
            // regenerar después.
            try
            {
                var pdfBytes = GenerarPdfFacturaConPlantilla(rutaPdf, factura.IdFactura);
                ActualizarPdfTimbradoFactura(factura.IdFactura, pdfBytes);
            }
            catch (Exception pdfEx)
            {
                AppLogger.Warn($"[CFDIService] Timbrado OK (UUID {response.UUID}) pero no se pudo generar/guardar el PDF: {pdfEx.Message}");
            }

            try
            {
                // Email runs last, after the XML file and PDF exist; a failure here is logged and
                // does not change the result.
                await IntentarEnvioCorreoAutomaticoFactura(factura, response.UUID, rutaXml, rutaPdf);
            }
            catch (Exception correoEx)
            {
                AppLogger.Warn($"[CFDIService] Timbrado OK (UUID {response.UUID}) pero falló el envío por correo: {correoEx.Message}");
            }

            sw.Stop();
            // The success log keeps both the unsealed XML built earlier and the stamped XML
            // returned by the PAC.
            InsertarCFDILog(
                "Factura",
                factura.IdFactura,
                factura.Serie + factura.Folio,
                xmlParaLog,
                exitoso: true,
                uuid: response.UUID,
                xmlTimbrado: response.XmlTimbrado,
                error: string.Empty,
                tiempoMs: sw.ElapsedMilliseconds);

            return new CFDIProcessResult
            {
                Exitoso = true,
                IdFactura = factura.IdFactura,
                IdVenta = factura.IdVenta,
                UUID = response.UUID,
                XmlTimbrado = response.XmlTimbrado,
                RutaXml = rutaXml,
                RutaPdf = rutaPdf
            };
        }
        catch (Exception ex)
        {
            sw.Stop();
            // Series plus folio when the invoice was read, otherwise the id as text; for example,
            // id 42 is logged as "42".
            var folioDoc = facturaParaLog != null ? facturaParaLog.Serie + facturaParaLog.Folio : facturaId.ToString();
            // Only TimbradoAmbiguoException supplies a UUID and the AMBIGUO code. Any other
            // exception is logged and returned with an empty or null UUID.
            var amb = ex as IxriZo.Core.Fiscal.TimbradoAmbiguoException;
            InsertarCFDILog(
                "Factura",
                facturaId,
                folioDoc,
                xmlParaLog,
                exitoso: false,
                uuid: amb?.Uuid ?? string.Empty,
                xmlTimbrado: string.Empty,
                error: ex.Message,
                tiempoMs: sw.ElapsedMilliseconds,
                // El caso ambiguo queda en el log con Estatus='AMBIGUO'.
                codigoError: amb != null ? "AMBIGUO" : null);
            // El UUID (si llegó a asignarse) se devuelve para que el llamador pueda alertar al cajero
            // con aviso fuerte — no solo un mensaje genérico.
            return new CFDIProcessResult
            {
                Exitoso = false,
                IdFactura = facturaId,
                UUID = amb?.Uuid,
                Error = ex.Message
            };
        }
    }

    /// <summary>
    /// Same operation as TimbrarFactura under a name that states which id it takes; it returns that
    /// same task.
    /// </summary>
    public Task<CFDIProcessResult> TimbrarFacturaPorIdFacturaAsync(int idFactura)
    {
        return TimbrarFactura(idFactura);
    }

    /// <summary>
    /// Stamps a payment complement by its PagosCFDI id. A local signing failure is not retried
    /// unsigned, and a lost PAC response is not wrapped as ambiguous. Once a UUID has been
    /// received, any later failure returns a message telling the user to retry this same complement
    /// rather than create a new one.
    /// </summary>
    public async Task<CFDIProcessResult> TimbrarComplementoPago(int idPagoCfdi)
    {
        // Guard anti-duplicado: un complemento ya timbrado (UUID real, no vacío ni PEND-) NUNCA debe
        // re-timbrarse; se crearía un segundo CFDI por los mismos pagos.
        var uuidExistente = LeerUuidComplemento(idPagoCfdi);
        // This guard runs before the till and configuration checks, so an already stamped
        // complement is reported even on a disabled till. An empty or PEND- value comes back empty
        // here and lets the flow continue.
        if (uuidExistente.Length > 0)
        {
            return new CFDIProcessResult
            {
                Exitoso = false,
                Error = $"Este complemento de pago YA está timbrado (UUID {uuidExistente}). No se puede volver a timbrar: " +
                        "sería un SEGUNDO CFDI ante el SAT por el mismo pago. Si hay que corregirlo, cancélelo ante el SAT y emita uno nuevo."
            };
        }

        if (!_config.FacturaHabilitadaCaja)
        {
            return new CFDIProcessResult
            {
                Exitoso = false,
                Error = "La facturación está deshabilitada en esta caja."
            };
        }

        if (!_config.EstaConfigurado)
        {
            return new CFDIProcessResult
            {
                Exitoso = false,
                Error = "Configuración CFDI incompleta."
            };
        }

        var errorCsd = ValidarCsdAccesible();
        if (errorCsd != null)
        {
            return new CFDIProcessResult { Exitoso = false, Error = errorCsd };
        }

        var swPago = System.Diagnostics.Stopwatch.StartNew();
        var xmlPagoParaLog = string.Empty;
        // Starts as the numeric id and becomes series plus folio once the complement is read, so
        // early failures are still logged with an identifier.
        var folioPagoParaLog = idPagoCfdi.ToString();
        // Both are filled right after the PAC answers. The catch uses a non-empty UUID to tell
        // "stamped but not saved" apart from "not stamped".
        var uuidTimbrado = string.Empty;
        var xmlTimbradoSat = string.Empty;
        try
        {
            AsegurarAlmacenamientoXmlComplementoPago();
            var pago = LeerDatosComplementoPago(idPagoCfdi);
            folioPagoParaLog = pago.Serie + pago.Folio;

            // The review gets every related UUID: the top-level one, those listed on the
            // complement, and those under each payment. For example, one top-level UUID, two
            // listed documents and one payment with three documents give six entries, with
            // duplicates kept.
            var uuidsRelacionados = new List<string> { pago.UuidFacturaRelacionada };
            uuidsRelacionados.AddRange(pago.DocumentosRelacionados.Select(d => d.UuidFacturaRelacionada));
            uuidsRelacionados.AddRange(pago.Pagos.SelectMany(p => p.DocumentosRelacionados).Select(d => d.UuidFacturaRelacionada));
            var rev = EmisorFacturaRepo.RevisarRelacionados(
                IxriZo.Core.Fiscal.DocumentoConEmisor.ComplementoPago, _config.RFC, uuidsRelacionados);
            if (!rev.Permite)
            {
                return new CFDIProcessResult { Exitoso = false, Error = rev.Motivo };
            }

            var xmlSinSello = _xmlBuilder.GenerarXmlComplementoPago(
                pago,
                _sellador.NumeroCertificado(),
                _sellador.CertificadoBase64());

            xmlPagoParaLog = xmlSinSello;

            // A signing exception here goes straight to the catch with an empty UUID, so the row
            // is marked 'Error'.
            var xmlAEnviar = EsUrlSoap(_config.UrlPACTimbrado)
                ? xmlSinSello
                : _sellador.FirmarXml(xmlSinSello);

            // Any exception from the PAC ends in the catch as a plain failure, because
            // uuidTimbrado is still empty at that point.
            var response = await _pacService.TimbrarAsync(xmlAEnviar);
            uuidTimbrado = response.UUID;
            xmlTimbradoSat = response.XmlTimbrado;

            var carpetaXml = ObtenerCarpetaSalida(pago.FechaComprobante, _config.RutaXml);
            var carpetaPdf = ObtenerCarpetaSalida(pago.FechaComprobante, _config.RutaPdf);
            // Payment files use "PAGO", the folio and the UUID, without the series. For example,
            // folio 7 and UUID X give PAGO7_X.xml.
            var nombreArchivoBase = "PAGO" + pago.Folio + "_" + response.UUID;
            var rutaXml = Path.Combine(carpetaXml, nombreArchivoBase + ".xml");
            var rutaPdf = Path.Combine(carpetaPdf, nombreArchivoBase + ".pdf");

            // El PDF se guarda junto con el timbrado en la BD. Si la generación falla, no revierte el
            // timbrado (UUID+XML son lo que cuenta ante el SAT): queda registrado sin PDF, regenerable después.
            byte[] pdfComplementoBytes = Array.Empty<byte>();
            // The PDF is generated before persistence because its bytes are stored in the same
            // database call. If generation fails, the empty array is stored instead.
            try
            {
                pdfComplementoBytes = GenerarPdfComplemento(rutaPdf, pago, response.UUID, response.XmlTimbrado);
            }
            catch (Exception pdfEx)
            {
                AppLogger.Warn($"[CFDIService] Complemento timbrado OK (UUID {response.UUID}) pero no se pudo generar/guardar el PDF: {pdfEx.Message}");
            }

            // If this throws, uuidTimbrado is already set, so the catch treats the complement as
            // stamped but not saved.
            PersistirTimbradoComplemento(
                idPagoCfdi,
                response.UUID,
                response.XmlTimbrado,
                rutaXml,
                rutaPdf,
                pdfComplementoBytes);

            try
            {
                // Written after the database; a disk failure is only logged.
                File.WriteAllText(rutaXml, response.XmlTimbrado, Encoding.UTF8);
            }
            catch (Exception ioEx)
            {
                AppLogger.Warn($"[CFDIService] Complemento timbrado OK (UUID {response.UUID}) pero no se pudo guardar el XML en '{rutaXml}': {ioEx.Message}");
            }

            swPago.Stop();
            InsertarCFDILog(
                "ComplementoPago",
                idPagoCfdi,
                folioPagoParaLog,
                xmlPagoParaLog,
                exitoso: true,
                uuid: response.UUID,
                xmlTimbrado: response.XmlTimbrado,
                error: string.Empty,
                tiempoMs: swPago.ElapsedMilliseconds);

            return new CFDIProcessResult
            {
                Exitoso = true,
                IdFactura = pago.IdFactura,
                UUID = response.UUID,
                XmlTimbrado = response.XmlTimbrado,
                RutaXml = rutaXml,
                RutaPdf = rutaPdf
            };
        }
        catch (Exception ex)
        {
            swPago.Stop();
            // A non-empty UUID means the PAC stamped the complement. The log row is then marked
            // exitoso, with a prefixed error so it reads as stamped but unsaved.
            var timbradoPendiente = uuidTimbrado.Length > 0;
            InsertarCFDILog(
                "ComplementoPago",
                idPagoCfdi,
                folioPagoParaLog,
                xmlPagoParaLog,
                exitoso: timbradoPendiente,
                uuid: uuidTimbrado,
                xmlTimbrado: xmlTimbradoSat,
                error: timbradoPendiente
                    ? "TIMBRADO OK EN EL SAT, FALLÓ LA PERSISTENCIA: " + ex.Message
                    : ex.Message,
                tiempoMs: swPago.ElapsedMilliseconds);

            if (timbradoPendiente)
            {
                // El complemento ya se timbró en el SAT: se intenta dejar registrado el UUID aunque
                // haya fallado el guardado completo, para no volver a timbrar el mismo pago.
                var marcadoSinDetalle = MarcarComplementoTimbradoSinGuardar(idPagoCfdi, uuidTimbrado, xmlTimbradoSat);
                AppLogger.Error(
                    $"[CFDIService] Complemento {idPagoCfdi} TIMBRADO en el SAT (UUID {uuidTimbrado}) " +
                    $"pero falló la persistencia; queda como 'Timbrado sin guardar'.", ex);
                return new CFDIProcessResult
                {
                    Exitoso = false,
                    UUID = uuidTimbrado,
                    XmlTimbrado = xmlTimbradoSat,
                    Error =
                        $"EL COMPLEMENTO SÍ SE TIMBRÓ ante el SAT (UUID {uuidTimbrado}), pero NO se pudo guardar:\n{ex.Message}\n\n" +
                        "NO genere otro complemento para este pago: sería un SEGUNDO CFDI ante el SAT " +
                        "(se pagaría dos veces el timbrado y quedaría un duplicado fiscal que habría que cancelar).\n\n" +
                        $"Qué hacer: reintente el timbrado de ESTE MISMO complemento (Id {idPagoCfdi}) cuando " +
                        "se restablezca la base de datos — el PAC detecta que el comprobante ya fue timbrado (código 307) " +
                        "y devuelve el MISMO UUID, así que el reintento solo termina de guardarlo. Si no puede reintentarlo, " +
                        $"avise a soporte con el Id {idPagoCfdi} y el UUID.\n" + marcadoSinDetalle
                };
            }

            // Reached only when no UUID was received; it sets both status columns to 'Error'. The
            // UUID condition skips any row that already holds a value, including a PEND-
            // placeholder.
            try
            {
                using (var marcaerrorConn = IxriZo.Helpers.SqlConnectionFactory.OpenNew())
                using (var updateError = new SqlCommand(
                    "UPDATE dbo.PagosCFDI SET Estatus = 'Error', EstatusSAT = 'Error' WHERE IdPagoCFDI = @id AND ISNULL(UUID,'') = ''",
                    marcaerrorConn))
                {
                    updateError.Parameters.AddWithValue("@id", idPagoCfdi);
                    updateError.ExecuteNonQuery();
                }
            }
            catch (Exception errorBdEx)
            {
                // A failed update is only logged, so the original exception message is still the
                // one returned.
                AppLogger.Warn($"[CFDIService] No se pudo marcar 'Error' el complemento {idPagoCfdi}: {errorBdEx.Message}");
            }

            return new CFDIProcessResult { Exitoso = false, Error = ex.Message };
        }
    }

    /// <summary>
    /// Lee la columna UUID del complemento para decidir si ya está timbrado. Devuelve vacío si el valor
    /// está vacío o es un UUID temporal (PEND-*): SOLO entonces se permite timbrar (ese es el comportamiento
    /// legítimo de reintento tras un fallo). Ante CUALQUIER duda (error de BD, complemento inexistente) se
    /// trata como NO timbrado para no romper el timbrado legítimo. UUID real detectado ⇒ bloqueo.
    /// </summary>
    private static string LeerUuidComplemento(int idPagoCfdi)
    {
        try
        {
            // A table without the UUID column counts as not stamped, and the flow continues.
            if (!ColumnaExiste("dbo.PagosCFDI", "UUID"))
            {
                return string.Empty;
            }

            using (var conn = SqlConnectionFactory.OpenNew())
            using (var cmd = new SqlCommand(
                "SELECT TOP 1 ISNULL(UUID,'') FROM dbo.PagosCFDI WHERE IdPagoCFDI = @id", conn))
            {
                cmd.Parameters.AddWithValue("@id", idPagoCfdi);
                // ExecuteScalar gives null when no row matches, which becomes empty. The value is
                // trimmed before the prefix check, so "PEND-17" returns empty while a real UUID
                // returns itself.
                var uuid = (cmd.ExecuteScalar()?.ToString() ?? string.Empty).Trim();

                // Temporal o vacío ⇒ no está timbrado real ⇒ reintento permitido.
                return uuid.StartsWith("PEND-", StringComparison.OrdinalIgnoreCase) ? string.Empty : uuid;
            }
        }
        catch (Exception ex)
        {
            AppLogger.Warn($"[CFDIService.LeerUuidComplemento] No se pudo revisar si el complemento {idPagoCfdi} ya estaba timbrado: {ex.Message}");
            return string.Empty;
        }
    }
}
