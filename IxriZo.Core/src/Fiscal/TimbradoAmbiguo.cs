using System.IO;
using System.Linq;
using System.Net.Http;
using System.Xml;
using System.Xml.Linq;

namespace IxriZo.Core.Fiscal;

/// <summary>
/// El PAC no contestó —o timbró y no se guardó el UUID— y el CFDI PUDO haberse certificado. No es «nadie lo timbró»
/// ni «lo rechazó el PAC»: hay que reintentar el timbrado sin cambiar nada.
/// Se lanza con el mensaje completo ya armado (<see cref="TimbradoAmbiguo.MensajeSinRespuesta"/>,
/// <see cref="TimbradoAmbiguo.MensajeTimbradoSinGuardar"/>).
/// </summary>
public sealed class TimbradoAmbiguoException : InvalidOperationException
{
    /// <summary>El UUID timbrado, si ya lo hay (caso «no se guardó la respuesta del PAC»). Vacío en el resto.</summary>
    public string Uuid { get; }

    /// <summary>
    /// A null UUID becomes empty, so callers can test Uuid.Length without a null check.
    /// </summary>
    public TimbradoAmbiguoException(string mensaje, string uuid = null, Exception causa = null)
        : base(mensaje, causa) => Uuid = uuid ?? string.Empty;
}

/// <summary>
/// Clasificación del fallo de timbrado entre «en duda» (red, tiempo, E/S) y el resto, y los mensajes de caja para la duda.
/// </summary>
public static class TimbradoAmbiguo
{
    /// <summary>El código que queda en el registro cuando el fallo fue una duda, no un rechazo del PAC.</summary>
    public const string CodigoLog = "AMBIGUO";

    /// <summary>
    /// ¿La falla fue de red o de transporte? Recorre toda la cadena de InnerException, porque la falla suele venir
    /// envuelta en mensajes con contexto.
    /// </summary>
    public static bool EsAmbiguo(Exception ex)
    {
        // Any match anywhere in the chain decides, so a PAC rejection that wraps an IOException
        // still counts as a doubt.
        for (var e = ex; e is not null; e = e.InnerException!)
        {
            // OperationCanceledException also covers TaskCanceledException, which HttpClient
            // throws on timeout.
            if (e is TimbradoAmbiguoException
                || e is OperationCanceledException
                || e is TimeoutException
                || e is HttpRequestException
                || e is IOException)
                return true;
        }
        // Everything else, including XML or validation errors, is a definite failure and not a
        // doubt.
        return false;
    }

    /// <summary>
    /// ¿El texto parece un CFDI timbrado? Busca el complemento TimbreFiscalDigital con UUID, no un nombre de proveedor.
    /// </summary>
    public static bool TieneTimbreFiscal(string xml)
    {
        if (string.IsNullOrWhiteSpace(xml)) return false;
        try
        {
            // DTDs are refused and no resolver is set, so parsing never fetches external entities;
            // a DOCTYPE throws XmlException and returns false.
            var settings = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null
            };
            // A leading byte-order mark is dropped so XML read as text with a BOM still parses.
            using var sr = new StringReader(xml.TrimStart('\uFEFF'));
            using var xr = XmlReader.Create(sr, settings);
            var doc = XDocument.Load(xr);
            // The match is by local name only, so any namespace prefix or version of the stamp is
            // accepted, but only with a non-blank UUID.
            return doc.Descendants().Any(e => e.Name.LocalName == "TimbreFiscalDigital"
                && !string.IsNullOrWhiteSpace((string)e.Attribute("UUID")));
        }
        catch (XmlException)
        {
            // Unparseable text counts as not stamped rather than an error.
            return false;
        }
    }

    public static string MensajeSinRespuesta(string documento, string causa) =>
        $"El PAC no respondió a tiempo al timbrar {Doc(documento)} ({causa}). La factura PUDO haberse timbrado. "
        + "Reintente el timbrado SIN cambiar ningún dato: si ya se timbró, el PAC devuelve el mismo UUID y se guarda. "
        + "No la corrija ni la cancele hasta que un reintento conteste.";

    /// <summary>
    /// The storage path sentence is left out entirely when no path is given.
    /// </summary>
    public static string MensajeTimbradoSinGuardar(string documento, string uuid, string rutaResguardo, string causa) =>
        $"El PAC TIMBRÓ {Doc(documento)} (UUID {uuid}), pero no se pudo guardar en la base ({causa}). "
        + (string.IsNullOrWhiteSpace(rutaResguardo) ? string.Empty : $"El XML timbrado quedó resguardado en «{rutaResguardo}». ")
        + "Reintente el timbrado SIN cambiar ningún dato: el PAC devuelve el MISMO UUID y se guarda. No la corrija ni la "
        + "cancele: ese CFDI ya existe ante el SAT.";

    /// <summary>
    /// Editing after a doubtful attempt could produce a second stamped invoice for the same sale,
    /// so the message asks for a plain retry first.
    /// </summary>
    public static string MotivoBloqueoEdicion(string documento) =>
        $"El último intento de timbrar {Doc(documento)} quedó en DUDA (el PAC no contestó o timbró y no se guardó). "
        + "Antes de cambiar cualquier dato o cancelarla, reintente el timbrado tal cual: si el PAC ya la timbró devuelve el mismo UUID. "
        + "Cambiarla ahora emitiría un SEGUNDO CFDI por la misma venta.";

    /// <summary>
    /// Blank document names fall back to the generic "la factura" so the messages never show an
    /// empty name.
    /// </summary>
    static string Doc(string documento) =>
        string.IsNullOrWhiteSpace(documento) ? "la factura" : $"la factura {documento.Trim()}";
}
