/*
 * Requests, checks and downloads CFDI packages from the SAT bulk-download SOAP services, and
 * reconciles the downloaded vouchers against the local accounting documents. Solicitar resolves
 * the RFC, authenticates once and sends one request per month piece of the range. It records every
 * attempt, accepted or rejected, as a row in dbo.DescargasSat, and that row is the only link to
 * the later step. VerificarYDescargar reads that row, authenticates again, verifies, and downloads
 * each package. ImportarEn stores each package in dbo.CfdiSat through Guardar inside one
 * transaction, and ImportarArchivo does the same for a zip the user supplies. Bandeja joins the
 * stored vouchers to whichever local document tables exist.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using IxriZo.Configuracion;
using IxriZo.Core.Contabilidad;
using IxriZo.Helpers;

namespace IxriZo.Contabilidad
{
    /// <summary>
    /// Descarga masiva SAT (local). Solicita los CFDI de un RFC en un rango, verifica la solicitud,
    /// descarga los paquetes y guarda cada comprobante (con su XML) en dbo.CfdiSat para conciliarlo
    /// contra los documentos de la base.
    ///
    /// Autenticación: https://cfdidescargamasivasolicitud.clouda.sat.gob.mx/Autenticacion/Autenticacion.svc
    /// Solicitud:     https://cfdidescargamasivasolicitud.clouda.sat.gob.mx/SolicitaDescargaService.svc
    /// Verificación:  https://cfdidescargamasivasolicitud.clouda.sat.gob.mx/VerificaSolicitudDescargaService.svc
    /// Descarga:      https://cfdidescargamasiva.clouda.sat.gob.mx/DescargaMasivaService.svc
    /// </summary>
    public static class DescargaMasivaService
    {
        /// <summary>
        /// Message thrown by ImportarEn, Registrar, Solicitudes and Bandeja whenever
        /// EsquemaDisponible reports that the two tables are missing.
        /// </summary>
        internal const string SinEsquema = "Esta base todavía no tiene la descarga masiva del SAT. Se crea con Administración → Verificar/Reparar tablas (migración V700).";

        /// <summary>
        /// Hands the table check to SondaEsquema.Preguntar as a callback under this service's name,
        /// with no transaction.
        /// </summary>
        internal static ResultadoSonda SondearEsquema()
        {
            return SondaEsquema.Preguntar("DescargaMasivaService", c =>
                EsquemaDisponible(c, null), null);
        }

        /// <summary>
        /// True only when both dbo.CfdiSat and dbo.DescargasSat exist as user tables. A null scalar
        /// counts as 0, so it gives false. The optional transaction lets Bandeja run the check
        /// inside its caller's transaction.
        /// </summary>
        internal static bool EsquemaDisponible(SqlConnection cnn, SqlTransaction? trx = null)
        {
            // OBJECT_ID with type 'U' returns NULL for a missing table or for a non-table object
            // of that name, so either case yields 0.
            const string catalogo =
                "SELECT CASE WHEN OBJECT_ID('dbo.CfdiSat','U') IS NOT NULL AND OBJECT_ID('dbo.DescargasSat','U') IS NOT NULL THEN 1 ELSE 0 END";
            using (var cmd = new SqlCommand(catalogo, cnn, trx))
                return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
        }

        // ------------------------------------------------------------------ HTTP

        internal static string Enviar(string url, string accion, string sobre, string? token)
        {
            // Posts the SOAP envelope as UTF-8 text/xml. The SOAPAction header picks the service
            // operation, so a wrong action string reaches the right URL but calls the wrong
            // method.
            using var req = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = new StringContent(sobre, Encoding.UTF8, "text/xml")
            };
            // TryAddWithoutValidation skips HttpClient's header-format parsing, so the action URI
            // and the WRAP token go out exactly as built.
            req.Headers.TryAddWithoutValidation("SOAPAction", accion);
            // Only Autenticar passes a null token. Every later call sends the WRAP access_token
            // header with the token obtained from that authentication.
            if (!string.IsNullOrEmpty(token))
                req.Headers.TryAddWithoutValidation("Authorization", "WRAP access_token=\"" + token + "\"");
            try
            {
                // The request is synchronous, and the body is read whatever the status code. A
                // non-success response that carries a body, such as a SOAP fault, is returned so
                // the Leer* parser can extract the SAT's message.
                using var resp = Http.Send(req);
                using var reader = new System.IO.StreamReader(resp.Content.ReadAsStream(), Encoding.UTF8);
                string cuerpo = reader.ReadToEnd();
                // Throws only on an empty body with a failing status. For example, an empty 403
                // gets the proxy/firewall hint, and an empty 500 gets "try later".
                if (cuerpo.Length == 0 && !resp.IsSuccessStatusCode)
                    throw new InvalidOperationException(
                        "El servicio del SAT contestó " + (int)resp.StatusCode + " (" + (resp.ReasonPhrase ?? "") +
                        ") sin explicación. " + (resp.StatusCode == System.Net.HttpStatusCode.Forbidden
                            ? "Un 403 suele ser el PROXY o el firewall de la red, no el SAT: pida que permitan *.clouda.sat.gob.mx."
                            : "Intente más tarde."));
                // The raw XML text goes to the DescargaMasivaSat.Leer* parsers, which turn it into
                // Ok/Mensaje/Valor.
                return cuerpo;
            }
            catch (TaskCanceledException)
            {
                // HttpClient no distingue el plazo de conexión del de lectura: es el mismo Timeout.
                throw new InvalidOperationException(
                    "El SAT tardó más de 90 segundos en contestar. Su servicio suele saturarse: intente " +
                    "más tarde (lo pedido no se perdió: la solicitud se puede verificar después).");
            }
            catch (HttpRequestException ex)
            {
                // Network failures become InvalidOperationException like every other error here,
                // so Solicitar's single catch covers timeouts, connection failures and the
                // empty-body case.
                throw new InvalidOperationException(
                    "No se pudo conectar con el servicio de descarga masiva del SAT (" + ex.Message +
                    "). Revise la conexión a internet y que la red permita *.clouda.sat.gob.mx.");
            }
        }

        /// <summary>
        /// Uno solo estático; respeta el proxy del sistema.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(90) };

        // ------------------------------------------------------------------ pasos

        static string Autenticar(LlaveFirma llave)
        {
            // The envelope is signed with the e.firma, with the current UTC time and a fresh
            // "uuid-" prefixed identifier, so no two authentication envelopes share an id.
            string sobre = DescargaMasivaSat.SobreAutenticacion(llave, DateTime.UtcNow, "uuid-" + Guid.NewGuid().ToString("D"));
            // Authentication goes without a token because it is the call that produces one.
            var resp = DescargaMasivaSat.LeerAutenticacion(Enviar(
                "https://cfdidescargamasivasolicitud.clouda.sat.gob.mx/Autenticacion/Autenticacion.svc",
                "http://DescargaMasivaTerceros.gob.mx/IAutenticacion/Autentica", sobre, null));
            // A refusal, such as an expired or wrong e.firma, stops the whole operation with the
            // SAT's message before any request is sent.
            if (!resp.Ok) throw new InvalidOperationException(resp.Mensaje);
            // The token in Valor is used for every call of the same Solicitar or
            // VerificarYDescargar run. A new run always authenticates again.
            return resp.Valor;
        }

        /// <summary>
        /// El RFC que se va a pedir: el de la razón social elegida o, si no se eligió ninguna, el de la
        /// principal. Tiene que ser el mismo RFC de la e.firma: el SAT solo entrega los comprobantes
        /// del RFC que se autentica.
        /// </summary>
        internal static string RfcDe(int? idRazonSocial, LlaveFirma llave)
            => RfcDe(idRazonSocial, llave.RfcDelCertificado);

        /// <summary>
        /// Opens its own connection, finds the razón social, and normalizes both RFCs before
        /// comparing them without regard to case. If the razón social's RFC comes back empty, the
        /// certificate RFC is used, so a base without RFCs still works. If both are present and
        /// differ, for example a company RFC of one value and a certificate of another, it throws
        /// instead of asking the SAT for the wrong taxpayer.
        /// </summary>
        internal static string RfcDe(int? idRazonSocial, string rfcDelCertificado)
        {
            using var cnn = SqlConnectionFactory.OpenNew();
            var razones = RazonesSocialesService.Leer(cnn, null);
            // A null id selects the row flagged as principal. FirstOrDefault keeps the first
            // match.
            var r = razones.Where(x => idRazonSocial == null ? x.EsPrincipal : x.IdRazonSocial == idRazonSocial).Select(x => x.Rfc).FirstOrDefault();
            string rfc = RazonSocialContable.NormalizarRfc(r);
            string cert = RazonSocialContable.NormalizarRfc(rfcDelCertificado);
            if (rfc.Length == 0) rfc = cert;
            if (!string.Equals(rfc, cert, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException(
                    $"La e.firma es del RFC {cert} y la razón social elegida es {rfc}. El SAT solo entrega los " +
                    "comprobantes del RFC que se autentica: elija la e.firma de esa razón social.");
            return rfc;
        }

        /// <summary>
        /// Pide al SAT los comprobantes del rango, partido por mes: una solicitud por mes, cada una
        /// registrada en dbo.DescargasSat (aceptada o rechazada). Devuelve un texto por solicitud.
        /// </summary>
        public static List<string> Solicitar(int? idRazonSocial, TipoSolicitudCfdi tipo, TipoContenidoCfdi contenido,
                                             DateTime desde, DateTime hasta, LlaveFirma llave)
        {
            // The RFC check runs before authentication, so a mismatched e.firma fails without
            // contacting the SAT.
            string rfc = RfcDe(idRazonSocial, llave);
            var avisos = new List<string>();
            // An authentication failure here is not caught and aborts every month. Only failures
            // inside the loop are turned into rejected rows.
            string token = Autenticar(llave);
            // Each piece returned by PartirPorMes becomes its own SAT request and its own
            // DescargasSat row.
            foreach (var (ini, fin) in DescargaMasivaSobres.PartirPorMes(desde, hasta))
            {
                var solicitud = new SolicitudDescarga(rfc, ini, fin, tipo, contenido);
                // Any tipo other than Emitidos is sent to the received-vouchers operation.
                string accion = tipo == TipoSolicitudCfdi.Emitidos
                    ? "http://DescargaMasivaTerceros.sat.gob.mx/ISolicitaDescargaService/SolicitaDescargaEmitidos"
                    : "http://DescargaMasivaTerceros.sat.gob.mx/ISolicitaDescargaService/SolicitaDescargaRecibidos";
                // Assigned in both branches so the registration below always has a response to
                // record.
                RespuestaSat resp;
                // Catching here lets one month fail, for example on a 90-second timeout, while the
                // remaining months are still requested and recorded.
                try
                {
                    resp = DescargaMasivaSat.LeerSolicitud(Enviar(
                        "https://cfdidescargamasivasolicitud.clouda.sat.gob.mx/SolicitaDescargaService.svc",
                        accion, DescargaMasivaSat.SobreSolicitud(solicitud, llave), token));
                }
                catch (InvalidOperationException ex)
                {
                    // A synthetic rejected response: empty request id, the exception text as
                    // message, no packages, zero vouchers.
                    resp = new RespuestaSat(false, "", ex.Message, null, Array.Empty<string>(), 0, default(EstadoSolicitud));
                }
                // Every month is stored, with the SAT request id only when accepted. Rejected rows
                // keep the message so the user sees why.
                int id = Registrar(idRazonSocial, rfc, tipo, contenido, ini, fin, "SERVICIO", resp.Valor,
                    resp.Ok ? "Aceptada" : "Rechazada", resp.Mensaje);
                // One line per month with its date range, its outcome and the local IdDescarga the
                // user needs for verification.
                avisos.Add($"{ini:dd/MM/yyyy} a {fin:dd/MM/yyyy}: {(resp.Ok ? "solicitud " + resp.Valor + " aceptada; verifíquela en unos minutos" : resp.Mensaje)} (#{id})");
            }
            return avisos;
        }

        /// <summary>
        /// Verifica una solicitud ya aceptada y, si el SAT ya la armó, baja sus paquetes y los importa.
        /// </summary>
        public static string VerificarYDescargar(int idDescarga, LlaveFirma llave)
        {
            // Loads the stored row. The stored Tipo is not needed because the request id already
            // identifies the request at the SAT.
            var (idRazonSocial, rfc, _, idSolicitud) = LeerSolicitud(idDescarga);
            // Rejected requests were registered with an empty id, and only accepted ones can be
            // verified.
            if (string.IsNullOrEmpty(idSolicitud))
                throw new InvalidOperationException("Esa solicitud no tiene número del SAT: el SAT no la aceptó, así que no hay nada que verificar.");
            // RfcDe already throws if the e.firma does not match the razón social. This
            // additionally requires the stored RFC of the request to match.
            if (!string.Equals(RfcDe(idRazonSocial, llave), rfc, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("La solicitud es del RFC " + rfc + ": verifíquela con la e.firma de ese RFC.");

            // Each verification authenticates again, since it can run long after the original
            // request.
            string token = Autenticar(llave);
            var ver = DescargaMasivaSat.LeerVerificacion(Enviar(
                "https://cfdidescargamasivasolicitud.clouda.sat.gob.mx/VerificaSolicitudDescargaService.svc",
                "http://DescargaMasivaTerceros.sat.gob.mx/IVerificaSolicitudDescargaService/VerificaSolicitudDescarga",
                DescargaMasivaSat.SobreVerificacion(idSolicitud, rfc, llave), token));
            // Records the SAT state, or "Error", with the package ids joined by commas. The
            // leidos/nuevos arguments are null, so earlier import counts in the row are kept.
            Actualizar(idDescarga, ver.Ok ? ver.Estado.ToString() : "Error", ver.Mensaje, ver.NumeroCfdis,
                string.Join(",", ver.Paquetes), null, null);
            // Not ready yet, or failed: the row is already updated, and only the SAT message is
            // returned so the user can retry later.
            if (!ver.Ok || !DescargaMasivaSobres.SePuedeDescargar(ver.Estado))
                return ver.Mensaje;

            int leidos = 0, nuevos = 0, cancelados = 0;
            var avisos = new List<string>();
            // Declared outside the loop and filled by reference by LeerDescarga for each package.
            byte[]? zip = null;
            foreach (string paquete in ver.Paquetes)
            {
                var desc = DescargaMasivaSat.LeerDescarga(Enviar(
                    "https://cfdidescargamasiva.clouda.sat.gob.mx/DescargaMasivaService.svc",
                    "http://DescargaMasivaTerceros.sat.gob.mx/IDescargaMasivaTercerosService/Descargar",
                    DescargaMasivaSat.SobreDescarga(paquete, rfc, llave), token), ref zip);
                // A failed package only adds a warning. The other packages are still downloaded
                // and imported.
                if (!desc.Ok || zip == null)
                {
                    avisos.Add("Paquete " + paquete + ": " + desc.Mensaje);
                }
                else
                {
                    // Each package is imported and committed on its own connection and
                    // transaction, so packages already imported stay saved if a later one throws.
                    var imp = ImportarEn(idDescarga, zip, idRazonSocial);
                    leidos += imp.Leidos;
                    nuevos += imp.Nuevos;
                    cancelados += imp.Cancelados;
                    avisos.AddRange(imp.Avisos);
                }
            }
            // Only the first five warnings go into the stored message and the returned summary.
            string primeros = string.Join(" | ", avisos.Take(5));
            // The state becomes "Descargada" even if some packages failed, and their reasons
            // appear in the message. A null package list keeps the list stored at verification.
            Actualizar(idDescarga, "Descargada", avisos.Count > 0 ? primeros : "Descargada e importada.",
                ver.NumeroCfdis, null, leidos, nuevos);
            // Cancelled counts only vouchers that changed from valid to cancelled in this run, as
            // reported by Guardar.
            return $"Descargados {ver.Paquetes.Count} paquete(s): {leidos} comprobante(s) leídos, {nuevos} nuevos, {cancelados} que el SAT ya reporta cancelados."
                + (avisos.Count > 0 ? " Avisos: " + primeros : "");
        }

        /// <summary>Importa un paquete (zip) bajado a mano del portal del SAT.</summary>
        public static ResultadoImportacionSat ImportarArchivo(byte[] zip, int? idRazonSocial, string nombre)
        {
            // Keeps just the file name, without its path, as the stored message.
            string archivo = "Archivo " + System.IO.Path.GetFileName(nombre);
            // Registered before importing so the vouchers can reference its IdDescarga. Null tipo
            // and contenido make Registrar store "R" and "Archivo", with origin "ARCHIVO" and an
            // empty RFC.
            int id = Registrar(idRazonSocial, "", null, null, null, null, "ARCHIVO", null, "Importado", archivo);
            var res = ImportarEn(id, zip, idRazonSocial);
            // NumeroCfdis and Leidos both receive the number of vouchers read. For example, a zip
            // with 40 vouchers of which 12 are new stores 40, 40 and 12.
            Actualizar(id, "Importado", res.Avisos.Count > 0 ? string.Join(" | ", res.Avisos.Take(5)) : archivo,
                res.Leidos, null, res.Leidos, res.Nuevos);
            return res;
        }

        /// <summary>
        /// Guarda los comprobantes del paquete. Cada uno se asigna a la razón social que lo emitió (E) o lo
        /// recibió (R); los que no son de ninguna razón social de la base no se guardan.
        /// </summary>
        internal static ResultadoImportacionSat ImportarEn(int idDescarga, byte[] zip, int? idRazonSocial)
        {
            // LeerPaquete appends its own parsing warnings to the same list that is returned to
            // the caller.
            var avisos = new List<string>();
            var cfdis = DescargaMasivaSat.LeerPaquete(zip, avisos);
            using var cnn = SqlConnectionFactory.OpenNew();
            // Checked before any write so a base without the migration gets the explanatory
            // message, not a SQL error.
            if (!EsquemaDisponible(cnn, null)) throw new InvalidOperationException(SinEsquema);
            // Razones sociales with a blank RFC are dropped so they can never match a voucher.
            var razones = RazonesSocialesService.Leer(cnn, null)
                .Select(r => (r.IdRazonSocial, Rfc: RazonSocialContable.NormalizarRfc(r.Rfc)))
                .Where(r => r.Rfc.Length > 0).ToList();
            int nuevos = 0, cancelados = 0, ajenos = 0;
            // One transaction per package. If any Guardar or audit write throws, the transaction
            // is disposed without commit and the whole package is rolled back.
            using var trx = cnn.BeginTransaction();
            foreach (var c in cfdis)
            {
                // Case-insensitive matching against the normalized local RFCs.
                var emisor = razones.FirstOrDefault(r => r.Rfc.Equals(c.RfcEmisor, StringComparison.OrdinalIgnoreCase));
                var receptor = razones.FirstOrDefault(r => r.Rfc.Equals(c.RfcReceptor, StringComparison.OrdinalIgnoreCase));
                string tipo;
                int? idRz;
                // A missing match is the default tuple, whose Rfc is null. The emitter is checked
                // first, so a voucher between two local companies is stored as emitted by the
                // emitter. When the base has no usable RFCs at all, every voucher is stored as
                // received under the requested razón social. Otherwise a voucher that matches
                // neither side is counted and skipped.
                if (emisor.Rfc != null) { tipo = "E"; idRz = emisor.IdRazonSocial; }
                else if (receptor.Rfc != null) { tipo = "R"; idRz = receptor.IdRazonSocial; }
                else if (razones.Count == 0) { tipo = "R"; idRz = idRazonSocial; }
                else { ajenos++; continue; }
                // Guardar returns whether the voucher was inserted and whether it just changed
                // from valid to cancelled.
                var (nuevo, cancelado) = Guardar(cnn, trx, c, tipo, idRz, idDescarga);
                if (nuevo) nuevos++;
                if (cancelado) cancelados++;
            }
            // Commits only after every voucher of the package is saved.
            trx.Commit();
            if (ajenos > 0)
                avisos.Add($"{ajenos} comprobante(s) no son de ninguna razón social de la base (ni emisor ni receptor): no se guardaron.");
            // Leidos is the full count read from the zip, including the skipped vouchers.
            return new ResultadoImportacionSat(idDescarga, cfdis.Count, nuevos, cancelados, ajenos, avisos);
        }

        /// <summary>
        /// Inserta el comprobante o completa el que ya estaba. Si estaba vigente y el SAT ya lo reporta
        /// cancelado, se marca cancelado y queda en la bitácora. Devuelve si fue nuevo y si se canceló.
        /// </summary>
        internal static (bool Nuevo, bool Cancelado) Guardar(SqlConnection cnn, SqlTransaction trx, CfdiDelSat c, string tipo,
                                                             int? idRazonSocial, int idDescarga)
        {
            // Stays null when the UUID is not stored yet, which selects the insert path.
            bool? vigenteAntes = null;
            // UPDLOCK with HOLDLOCK keeps the row, or the empty key range when it is absent,
            // locked until commit. Two concurrent imports of the same UUID therefore cannot both
            // decide to insert.
            using (var cmd = new SqlCommand(
                "SELECT Vigente, CASE WHEN Xml IS NULL THEN 0 ELSE 1 END FROM dbo.CfdiSat WITH (UPDLOCK, HOLDLOCK) WHERE Uuid = @u", cnn, trx))
            {
                // UUIDs are compared as up to 36 characters, the length of a hyphenated GUID.
                cmd.Parameters.Add("@u", SqlDbType.NVarChar, 36).Value = c.Uuid;
                using var dr = cmd.ExecuteReader();
                if (dr.Read())
                    vigenteAntes = dr.GetBoolean(0);
            }

            // The insert takes every field from the package, with the current time from the SQL
            // expression that HorarioSistema.SqlAhora supplies.
            if (vigenteAntes == null)
            {
                using var ins = new SqlCommand(@"
INSERT INTO dbo.CfdiSat (Uuid, Tipo, IdRazonSocial, RfcEmisor, NombreEmisor, RfcReceptor, NombreReceptor, FechaEmision, Total, Efecto, Vigente,
                         FechaCancelacion, Xml, IdDescarga, FechaRegistro)
VALUES (@u, @t, @rz, @re, @ne, @rr, @nr, @f, @tot, @ef, @v, @fc, @x, @d, " + HorarioSistema.SqlAhora() + ")", cnn, trx);
                Parametros(ins, c, tipo, idRazonSocial, idDescarga);
                ins.ExecuteNonQuery();
                // A new row never counts as a cancellation, even if the package already reports it
                // cancelled.
                return (true, false);
            }

            // Only the change from valid to cancelled counts. For example, stored 1 and package 0
            // gives true. Stored 0 gives false, so a second download does not write a second audit
            // entry.
            bool cancelado = vigenteAntes.Value && !c.Vigente;
            // The update only fills gaps. XML is written only if missing, and Vigente can go to 0
            // but never back to 1. The cancellation date changes only when the package says
            // cancelled and brings a date. Names and Efecto are filled only when blank, Total and
            // FechaEmision only when null. Tipo, IdRazonSocial and IdDescarga keep their first
            // values.
            using (var upd = new SqlCommand(@"
UPDATE dbo.CfdiSat
   SET Xml = CASE WHEN Xml IS NULL THEN @x ELSE Xml END,
       Vigente = CASE WHEN @v = 0 THEN 0 ELSE Vigente END,
       FechaCancelacion = CASE WHEN @v = 0 THEN ISNULL(@fc, FechaCancelacion) ELSE FechaCancelacion END,
       NombreEmisor = ISNULL(NULLIF(NombreEmisor, N''), @ne), NombreReceptor = ISNULL(NULLIF(NombreReceptor, N''), @nr),
       Total = ISNULL(Total, @tot), FechaEmision = ISNULL(FechaEmision, @f), Efecto = ISNULL(NULLIF(Efecto, N''), @ef),
       FechaActualizacion = " + HorarioSistema.SqlAhora() + @"
 WHERE Uuid = @u", cnn, trx))
            {
                // The same parameter set as the insert is bound here.
                Parametros(upd, c, tipo, idRazonSocial, idDescarga);
                upd.ExecuteNonQuery();
            }
            if (cancelado)
            {
                // The total is formatted with invariant N2, so 1234.5 shows as "1,234.50". The
                // cancellation date is added only when the package brought one.
                string detalle = $"El SAT reporta CANCELADO el CFDI {c.Uuid} ({c.RfcEmisor} → {c.RfcReceptor}, {c.Total?.ToString("N2", CultureInfo.InvariantCulture)})"
                    + (c.FechaCancelacion is DateTime fc ? $" desde el {fc:dd/MM/yyyy}" : "");
                // Written inside the import transaction, so the audit entry disappears if the
                // package is rolled back.
                AuditLogService.LogEnTrx(cnn, trx, "Contabilidad", "CFDI cancelado en el SAT", detalle + ".",
                    "CfdiSat", c.Uuid, "Info", "DescargaMasivaService");
            }
            return (false, cancelado);
        }

        /// <summary>
        /// Text lengths match the CfdiSat column sizes. Recortar truncates overlong values and
        /// turns null text into an empty string rather than DBNull.
        /// </summary>
        static void Parametros(SqlCommand cmd, CfdiDelSat c, string tipo, int? idRazonSocial, int idDescarga)
        {
            cmd.Parameters.Add("@u", SqlDbType.NVarChar, 36).Value = c.Uuid;
            cmd.Parameters.Add("@t", SqlDbType.NVarChar, 1).Value = tipo;
            cmd.Parameters.Add("@rz", SqlDbType.Int).Value = (object?)idRazonSocial ?? DBNull.Value;
            cmd.Parameters.Add("@re", SqlDbType.NVarChar, 13).Value = Recortar(c.RfcEmisor, 13);
            cmd.Parameters.Add("@ne", SqlDbType.NVarChar, 300).Value = Recortar(c.NombreEmisor, 300);
            cmd.Parameters.Add("@rr", SqlDbType.NVarChar, 13).Value = Recortar(c.RfcReceptor, 13);
            cmd.Parameters.Add("@nr", SqlDbType.NVarChar, 300).Value = Recortar(c.NombreReceptor, 300);
            cmd.Parameters.Add("@f", SqlDbType.DateTime).Value = (object?)c.FechaEmision ?? DBNull.Value;
            // Precision 18 and scale 6 are set explicitly so totals keep their decimals.
            var total = cmd.Parameters.Add("@tot", SqlDbType.Decimal);
            total.Precision = 18;
            total.Scale = 6;
            total.Value = (object?)c.Total ?? DBNull.Value;
            cmd.Parameters.Add("@ef", SqlDbType.NVarChar, 1).Value = Recortar(c.Efecto, 1);
            cmd.Parameters.Add("@v", SqlDbType.Bit).Value = c.Vigente;
            cmd.Parameters.Add("@fc", SqlDbType.DateTime).Value = (object?)c.FechaCancelacion ?? DBNull.Value;
            // Size -1 sends the XML as nvarchar(max).
            cmd.Parameters.Add("@x", SqlDbType.NVarChar, -1).Value = (object?)c.Xml ?? DBNull.Value;
            cmd.Parameters.Add("@d", SqlDbType.Int).Value = idDescarga;
        }

        /// <summary>
        /// Uses its own connection, outside any transaction. It inserts the log row and returns the
        /// new IdDescarga read through SCOPE_IDENTITY in the same batch.
        /// </summary>
        static int Registrar(int? idRz, string rfc, TipoSolicitudCfdi? tipo, TipoContenidoCfdi? cont, DateTime? d, DateTime? h,
                             string origen, string? idSol, string estado, string mensaje)
        {
            using var cnn = SqlConnectionFactory.OpenNew();
            if (!EsquemaDisponible(cnn, null)) throw new InvalidOperationException(SinEsquema);
            string sql = @"
INSERT INTO dbo.DescargasSat (IdRazonSocial, Rfc, Tipo, Contenido, Desde, Hasta, Origen, IdSolicitud, Estado, Mensaje, IdUsuario, Fecha)
VALUES (@rz, @rfc, @t, @c, @d, @h, @o, @s, @e, @m, @usu, " + HorarioSistema.SqlAhora() + @");
SELECT CAST(SCOPE_IDENTITY() AS INT);";
            using var cmd = new SqlCommand(sql, cnn);
            cmd.Parameters.Add("@rz", SqlDbType.Int).Value = (object?)idRz ?? DBNull.Value;
            cmd.Parameters.Add("@rfc", SqlDbType.NVarChar, 13).Value = rfc ?? "";
            // Any value other than Emitidos, including null, is stored as "R".
            cmd.Parameters.Add("@t", SqlDbType.NVarChar, 1).Value = tipo == TipoSolicitudCfdi.Emitidos ? "E" : "R";
            // Null content marks a file import. Every other non-metadata content is stored as
            // "CFDI".
            cmd.Parameters.Add("@c", SqlDbType.NVarChar, 10).Value =
                cont == TipoContenidoCfdi.Metadata ? "Metadata" : cont == null ? "Archivo" : "CFDI";
            cmd.Parameters.Add("@d", SqlDbType.DateTime).Value = (object?)d ?? DBNull.Value;
            cmd.Parameters.Add("@h", SqlDbType.DateTime).Value = (object?)h ?? DBNull.Value;
            cmd.Parameters.Add("@o", SqlDbType.NVarChar, 10).Value = origen;
            cmd.Parameters.Add("@s", SqlDbType.NVarChar, 40).Value = (object?)idSol ?? DBNull.Value;
            cmd.Parameters.Add("@e", SqlDbType.NVarChar, 30).Value = estado;
            // Messages are cut to the first 500 characters to fit the column.
            cmd.Parameters.Add("@m", SqlDbType.NVarChar, 500).Value = mensaje.Length > 500 ? mensaje.Substring(0, 500) : mensaje;
            // Stores NULL when no user is logged in.
            cmd.Parameters.Add("@usu", SqlDbType.Int).Value = (object?)Program.UsuarioActual?.IdUsuario ?? DBNull.Value;
            return Convert.ToInt32(cmd.ExecuteScalar());
        }

        /// <summary>
        /// Anota el estado de una solicitud ya guardada. numero, paquetes, leidos y nuevos no se tocan si vienen nulos.
        /// </summary>
        static void Actualizar(int id, string estado, string mensaje, int? numero, string? paquetes, int? leidos, int? nuevos)
        {
            // Estado and Mensaje are always overwritten. Each ISNULL keeps the stored value when
            // the matching argument is null.
            string sql = @"
UPDATE dbo.DescargasSat SET Estado = @e, Mensaje = @m, NumeroCfdis = ISNULL(@n, NumeroCfdis), Paquetes = ISNULL(@p, Paquetes),
       Leidos = ISNULL(@l, Leidos), Nuevos = ISNULL(@nv, Nuevos), FechaActualizacion = " + HorarioSistema.SqlAhora() + @"
 WHERE IdDescarga = @id";
            using var cnn = SqlConnectionFactory.OpenNew();
            using var cmd = new SqlCommand(sql, cnn);
            cmd.Parameters.Add("@e", SqlDbType.NVarChar, 30).Value = estado;
            // Same 500-character cut as in Registrar.
            cmd.Parameters.Add("@m", SqlDbType.NVarChar, 500).Value = mensaje.Length > 500 ? mensaje.Substring(0, 500) : mensaje;
            cmd.Parameters.Add("@n", SqlDbType.Int).Value = (object?)numero ?? DBNull.Value;
            cmd.Parameters.Add("@p", SqlDbType.NVarChar, -1).Value = (object?)paquetes ?? DBNull.Value;
            cmd.Parameters.Add("@l", SqlDbType.Int).Value = (object?)leidos ?? DBNull.Value;
            cmd.Parameters.Add("@nv", SqlDbType.Int).Value = (object?)nuevos ?? DBNull.Value;
            cmd.Parameters.Add("@id", SqlDbType.Int).Value = id;
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Reads the request fields VerificarYDescargar needs. Rfc and Tipo are read as non-null
        /// strings.
        /// </summary>
        static (int? IdRazonSocial, string Rfc, string Tipo, string? IdSolicitud) LeerSolicitud(int id)
        {
            using var cnn = SqlConnectionFactory.OpenNew();
            using var cmd = new SqlCommand("SELECT IdRazonSocial, Rfc, Tipo, IdSolicitud FROM dbo.DescargasSat WHERE IdDescarga = @id", cnn);
            cmd.Parameters.Add("@id", SqlDbType.Int).Value = id;
            using var dr = cmd.ExecuteReader();
            // A deleted log row stops verification with this message.
            if (!dr.Read()) throw new InvalidOperationException("La solicitud ya no existe.");
            return (dr.IsDBNull(0) ? null : dr.GetInt32(0), dr.GetString(1), dr.GetString(2),
                    dr.IsDBNull(3) ? null : dr.GetString(3));
        }

        /// <summary>
        /// The 200 most recent requests, newest first, with origin and tipo turned into display
        /// text.
        /// </summary>
        public static DataTable Solicitudes()
        {
            using var cnn = SqlConnectionFactory.OpenNew();
            if (!EsquemaDisponible(cnn)) throw new InvalidOperationException(SinEsquema);
            using var da = new SqlDataAdapter(@"
SELECT TOP 200 IdDescarga, Fecha, CASE Origen WHEN N'ARCHIVO' THEN N'Archivo' ELSE N'Servicio del SAT' END AS Origen,
       CASE Tipo WHEN N'E' THEN N'Emitidos' ELSE N'Recibidos' END AS Tipo, Contenido, Desde, Hasta, Rfc, IdSolicitud, Estado,
       NumeroCfdis AS Comprobantes, Nuevos, Mensaje
  FROM dbo.DescargasSat ORDER BY IdDescarga DESC", cnn);
            var dt = new DataTable(); da.Fill(dt);
            return dt;
        }

        /// <summary>
        /// Opens a connection and delegates to the overload without a transaction.
        /// </summary>
        public static DataTable Bandeja(DateTime desde, DateTime hasta, int? idRazonSocial, string? tipo, bool soloPendientes)
        {
            using var cnn = SqlConnectionFactory.OpenNew();
            return Bandeja(cnn, null, desde, hasta, idRazonSocial, tipo, soloPendientes);
        }

        /// <summary>
        /// Los comprobantes del SAT del rango frente a lo que tiene la base: cada UUID se cruza con las
        /// compras, gastos, facturas, complementos, nóminas, notas y pagos que lo llevan.
        /// </summary>
        internal static DataTable Bandeja(SqlConnection cnn, SqlTransaction? trx, DateTime desde, DateTime hasta,
                                          int? idRazonSocial, string? tipo, bool soloPendientes)
        {
            // COL_LENGTH returns NULL for a missing table or column. The names come only from the
            // literals in this method, so the query adapts to older schemas.
            bool Col(string t, string c)
            {
                using var q = new SqlCommand($"SELECT CASE WHEN COL_LENGTH('dbo.{t}','{c}') IS NULL THEN 0 ELSE 1 END", cnn, trx);
                return Convert.ToInt32(q.ExecuteScalar()) == 1;
            }
            // Fails with the migration message before building any query.
            if (!EsquemaDisponible(cnn, trx)) throw new InvalidOperationException(SinEsquema);
            // Each entry is a correlated subquery that yields (Documento, Vivo) for local rows
            // carrying s.Uuid. Vivo 1 means the document is still active locally.
            var docs = new List<string>();
            // Without a Cancelada column, every matching purchase counts as active.
            if (Col("Compras", "UUID_CFDI"))
                docs.Add("SELECT N'Compra ' + c.Folio AS Documento, CASE WHEN "
                    + (Col("Compras", "Cancelada") ? "ISNULL(c.Cancelada, 0) = 0" : "1 = 1") + " THEN 1 ELSE 0 END AS Vivo FROM dbo.Compras c WHERE c.UUID_CFDI = s.Uuid");
            if (Col("Gastos", "Uuid"))
                docs.Add("SELECT N'Gasto ' + ISNULL(g.Folio, CAST(g.IdGasto AS NVARCHAR(20))), CASE WHEN ISNULL(g.Activo, 1) = 1 THEN 1 ELSE 0 END FROM dbo.Gastos g WHERE g.Uuid = s.Uuid");
            if (Col("GastosNotasCredito", "Uuid"))
                docs.Add("SELECT N'Nota de crédito de gasto ' + CAST(n.IdNotaGasto AS NVARCHAR(20)), CASE WHEN ISNULL(n.Activo, 1) = 1 THEN 1 ELSE 0 END FROM dbo.GastosNotasCredito n WHERE n.Uuid = s.Uuid");
            if (Col("Facturas", "UUID"))
            {
                // Liveness for invoices comes from the expression built by
                // FacturasClienteArbol.EstadoFiscalSql, adapted to whichever status columns exist.
                var fiscal = Core.Reportes.FacturasClienteArbol.EstadoFiscalSql("f",
                    Col("Facturas", "Cancelada"), Col("Facturas", "EstatusCancelacion"), Col("Facturas", "Estatus"), true);
                // Uses Serie+Folio when both columns exist, otherwise the invoice id.
                var folio = Col("Facturas", "Serie") && Col("Facturas", "Folio")
                    ? "ISNULL(f.Serie, N'') + ISNULL(CAST(f.Folio AS NVARCHAR(40)), N'')" : "CAST(f.IdFactura AS NVARCHAR(20))";
                docs.Add($"SELECT N'Factura ' + {folio}, CASE WHEN {fiscal} <> 3 THEN 1 ELSE 0 END FROM dbo.Facturas f WHERE f.UUID = s.Uuid");
            }
            if (Col("PagosCFDI", "UUID"))
                docs.Add("SELECT N'Complemento de pago ' + ISNULL(p.Folio, CAST(p.IdPagoCFDI AS NVARCHAR(20))), CASE WHEN "
                    + Core.Fiscal.ComplementoVigente.CondicionSql("p", Col("PagosCFDI", "Cancelada")) + " THEN 1 ELSE 0 END FROM dbo.PagosCFDI p WHERE p.UUID = s.Uuid");
            // Payroll receipts are always treated as active.
            if (Col("NominaRecibos", "UUID"))
                docs.Add("SELECT N'Recibo de nómina ' + CAST(r.IdRecibo AS NVARCHAR(20)), " + "1" + " FROM dbo.NominaRecibos r WHERE r.UUID = s.Uuid");
            // Supplier credit notes and supplier payments trim their stored UUID before comparing,
            // so padded values still match.
            if (Col("NotasCreditoProveedor", "UUID"))
                docs.Add("SELECT N'Nota de crédito del proveedor ' + ISNULL(ncp.Folio, CAST(ncp.IdNotaCredito AS NVARCHAR(20))), CASE WHEN "
                    + (Col("NotasCreditoProveedor", "Cancelado") ? "ISNULL(ncp.Cancelado, 0) = 0" : "1 = 1") + " THEN 1 ELSE 0 END FROM dbo.NotasCreditoProveedor ncp WHERE LTRIM(RTRIM(ncp.UUID)) = s.Uuid");
            if (Col("PagosProveedores", "UUID"))
                docs.Add("SELECT N'Pago al proveedor ' + ISNULL(pgp.Folio, CAST(pgp.IdPagoProveedor AS NVARCHAR(20))), CASE WHEN "
                    + (Col("PagosProveedores", "Cancelado") ? "ISNULL(pgp.Cancelado, 0) = 0" : "1 = 1") + " THEN 1 ELSE 0 END FROM dbo.PagosProveedores pgp WHERE LTRIM(RTRIM(pgp.UUID)) = s.Uuid");
            // With no matching tables, an always-empty select keeps the SQL valid, and OUTER APPLY
            // then yields NULLs.
            var union = docs.Count == 0
                ? "SELECT CAST(NULL AS NVARCHAR(200)) AS Documento, 0 AS Vivo WHERE 1 = 0"
                : string.Join(" UNION ALL ", docs.Select(d => "(" + d + ")"));
            // OUTER APPLY keeps at most one local document per UUID and prefers an active one.
            // Vouchers without a match still appear, with Vivo 0.
            using var cmd = new SqlCommand(@"
SELECT s.Uuid, s.Tipo, s.RfcEmisor, s.NombreEmisor, s.RfcReceptor, s.NombreReceptor, s.FechaEmision, s.Total, s.Efecto, s.Vigente, s.FechaCancelacion,
       loc.Documento, ISNULL(loc.Vivo, 0) AS Vivo, CASE WHEN s.Xml IS NULL THEN 0 ELSE 1 END AS ConXml
  FROM dbo.CfdiSat s
 OUTER APPLY (SELECT TOP 1 x.Documento, x.Vivo FROM (" + union + @") x(Documento, Vivo) ORDER BY x.Vivo DESC) loc
 WHERE s.FechaEmision >= @d AND s.FechaEmision < @h
   AND (@rz IS NULL OR s.IdRazonSocial = @rz)
   AND (@t IS NULL OR s.Tipo = @t)
 ORDER BY s.FechaEmision, s.Uuid", cnn, trx);
            // The range is half-open on whole days.
            cmd.Parameters.Add("@d", SqlDbType.DateTime).Value = desde.Date;
            // For example, hasta 31/03 at 15:00 becomes less than 01/04 00:00, so the whole last
            // day is included.
            cmd.Parameters.Add("@h", SqlDbType.DateTime).Value = hasta.Date.AddDays(1);
            cmd.Parameters.Add("@rz", SqlDbType.Int).Value = (object?)idRazonSocial ?? DBNull.Value;
            // A null tipo shows both emitted and received vouchers.
            cmd.Parameters.Add("@t", SqlDbType.NVarChar, 1).Value = (object?)tipo ?? DBNull.Value;
            // Local RFCs go to the classification so it can tell which side of a voucher belongs
            // to the base.
            var razRfcs = RazonesSocialesService.Leer(cnn, trx)
                .Select(r => RazonSocialContable.NormalizarRfc(r.Rfc))
                .Where(r => r.Length > 0).ToList();

            // The column order here must match the order of values in Rows.Add below.
            var dx = new DataTable();
            foreach (var (Nm, T) in new[]{("Situación",typeof(string)),("Tipo",typeof(string)),("UUID",typeof(string)),
                ("Fecha",typeof(DateTime)),("Emisor",typeof(string)),("Receptor",typeof(string)),("Total",typeof(decimal)),
                ("Efecto",typeof(string)),("Estatus en el SAT",typeof(string)),("Cancelado el",typeof(DateTime)),("Documento en el sistema",typeof(string)),("Trae XML",typeof(bool))})
                dx.Columns.Add(Nm, T);
            using var dr = cmd.ExecuteReader();
            while (dr.Read())
            {
                // El RFC del lado "local" es el emisor en emitidos y el receptor en recibidos.
                var tipEmi = dr.GetString(1) == "E";
                // The RFC columns are read as non-null, and names may be NULL and become empty.
                var uuid = dr.GetString(0); var rfcEm = dr.GetString(2); var rzEmi = dr.IsDBNull(3) ? "" : dr.GetString(3);
                var rfcRz = dr.GetString(4); var rzRz = dr.IsDBNull(5) ? "" : dr.GetString(5);
                // The voucher is rebuilt without its XML, because only its fields are needed for
                // classification.
                var cfdi = new Core.Contabilidad.CfdiDelSat(uuid, rfcEm, rzEmi, rfcRz, rzRz,
                    dr.IsDBNull(6) ? null : dr.GetDateTime(6), dr.IsDBNull(7) ? null : dr.GetDecimal(7),
                    dr.IsDBNull(8) ? "" : dr.GetString(8), dr.GetBoolean(9), dr.IsDBNull(10) ? null : dr.GetDateTime(10), null);
                var str = dr.IsDBNull(11) ? "" : dr.GetString(11);
                // A non-empty document text means a local match was found. Vivo says whether that
                // match is still active.
                var loc = new Core.Contabilidad.RegistroLocal(str.Length > 0, Convert.ToInt32(dr["Vivo"]) == 1, str);
                // ConciliacionCfdiSat decides the situation. With soloPendientes, only situations
                // that RequiereAccion reports are kept.
                var sit = Core.Contabilidad.ConciliacionCfdiSat.Situacion(cfdi, tipEmi, loc, razRfcs);
                if (!soloPendientes || Core.Contabilidad.ConciliacionCfdiSat.RequiereAccion(sit))
                    dx.Rows.Add(
                        Core.Contabilidad.ConciliacionCfdiSat.Texto(sit), tipEmi ? "Emitido" : "Recibido",
                        cfdi.Uuid, (object?)cfdi.FechaEmision ?? DBNull.Value, (cfdi.RfcEmisor + " " + cfdi.NombreEmisor).Trim(),
                        (cfdi.RfcReceptor + " " + cfdi.NombreReceptor).Trim(), (object?)cfdi.Total ?? DBNull.Value,
                        cfdi.Efecto, cfdi.Vigente ? "Vigente" : "Cancelado", (object?)cfdi.FechaCancelacion ?? DBNull.Value,
                        str.Length == 0 ? "" : str + (loc.Vivo ? "" : " (cancelado aquí)"),
                        Convert.ToInt32(dr["ConXml"]) == 1);
            }
            return dx;
        }

        /// <summary>
        /// Returns null when the UUID is not stored or has no XML, since a DBNull scalar cast with
        /// as gives null.
        /// </summary>
        public static string? Xml(string uuid)
        {
            using var cnn = SqlConnectionFactory.OpenNew();
            using var cmd = new SqlCommand("SELECT Xml FROM dbo.CfdiSat WHERE Uuid = @u", cnn);
            cmd.Parameters.Add("@u", SqlDbType.NVarChar, 36).Value = uuid;
            return cmd.ExecuteScalar() as string;
        }

        /// <summary>
        /// Null becomes "", and longer text keeps its first n characters. A 15-character value with
        /// n = 13 keeps the first 13.
        /// </summary>
        internal static string Recortar(string? s, int n) => s is null ? "" : s.Length <= n ? s : s[..n];
    }
}
