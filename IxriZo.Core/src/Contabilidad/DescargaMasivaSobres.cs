using System;
using System.Collections.Generic;
using System.Text;

namespace IxriZo.Core.Contabilidad;
// Descarga masiva de CFDI del SAT
// Los sobres SOAP que se le mandan al SAT, y cómo se leen sus respuestas.
// Todo este fichero va hecho con strings y sin llamar a ningún sitio: así se
// pueden probar los sobres sin tener un CIEC ni Internet de por medio.
// Cómo debe ser cada mensaje lo cuenta el SAT en su manual de las API.

/// <summary>
/// Lo que se le pide al SAT: de qué RFC, en qué periodo, si lo emitido o lo
/// recibido, y si los CFDI completos o solo los metadatos.
/// </summary>
public sealed record SolicitudDescarga(
    string RfcSolicitante,
    DateTime Desde,
    DateTime Hasta,
    TipoSolicitudCfdi Tipo,
    TipoContenidoCfdi Contenido = TipoContenidoCfdi.Cfdi);

public static class DescargaMasivaSobres
{
    public const string NsDes = "http://DescargaMasivaTerceros.sat.gob.mx";
    /// <summary>
    /// This namespace differs from NsDes. Only CuerpoDescarga uses it.
    /// </summary>
    public const string NsSat = "http://DescargaMasivaTerceros.gob.mx";
    public const string NsSoap = "http://schemas.xmlsoap.org/soap/envelope/";
    public const string FormatoFecha = "yyyy-MM-ddTHH:mm:ss";

    /// <summary>
    /// Parte un periodo en trozos de un mes.
    /// </summary>
    public static IReadOnlyList<(DateTime Desde, DateTime Hasta)> PartirPorMes(DateTime desde, DateTime hasta)
    {
        var trozos = new List<(DateTime, DateTime)>();

        // An inverted range yields an empty list, not an error. Equal dates yield a single chunk.
        if (hasta < desde)
            return trozos;

        var inicio = new DateTime(desde.Year, desde.Month, desde.Day, desde.Hour, desde.Minute, desde.Second);

        while (inicio <= hasta)
        {
            // Last second of inicio's month, taken from day 1 so that 31-day and short months both
            // work.
            var finDeMes = new DateTime(inicio.Year, inicio.Month, 1).AddMonths(1).AddSeconds(-1);
            var fin = finDeMes > hasta ? hasta : finDeMes;

            trozos.Add((inicio, fin));
            // The next chunk starts one second after this one ends, so consecutive chunks never
            // overlap or leave a gap. Once fin equals hasta, inicio moves past it and the loop
            // stops.
            inicio = fin.AddSeconds(1);
        }

        return trozos;
    }

    // SOBRE 1: pedirle la lista de lo emitido o de lo recibido en un periodo.
    /// <summary>
    /// Cuerpo del sobre de solicitud. Sin el envoltorio SOAP, que pone Sobre.
    /// </summary>
    public static string CuerpoSolicitud(SolicitudDescarga s, out string motivo)
    {
        // On success motivo stays empty. On failure the body is empty and motivo explains why.
        motivo = "";
        if (s is null) { motivo = "No se recibió la solicitud."; return ""; }

        // The RFC check happens before Trim/ToUpperInvariant is applied. A null RFC therefore
        // reaches RfcTieneForma before anything dereferences it.
        if (!DiotCalculo.RfcTieneForma(s.RfcSolicitante))
        {
            motivo = $"El RFC «{s.RfcSolicitante}» no tiene forma de RFC.";
            return "";
        }

        if (s.Hasta < s.Desde)
        {
            motivo = "La fecha final es anterior a la inicial.";
            return "";
        }

        // The RFC is normalised once and reused, so the solicitor attribute and the
        // issuer/receiver attribute always carry the same value.
        var rfc = s.RfcSolicitante.Trim().ToUpperInvariant();
        // Any Tipo other than Emitidos is sent as a receiver request.
        var parteRfc = s.Tipo == TipoSolicitudCfdi.Emitidos
            ? $"RfcEmisor=\"{rfc}\""
            : $"RfcReceptor=\"{rfc}\"";

        var b = new StringBuilder();
        b.Append($"<des:SolicitaDescarga xmlns:des=\"{NsDes}\">");
        b.Append("<des:solicitud ");
        // Dates are written in the fixed invariant format with no time zone.
        b.Append($"FechaInicial=\"{F(s.Desde)}\" ");
        b.Append($"FechaFinal=\"{F(s.Hasta)}\" ");
        b.Append($"RfcSolicitante=\"{rfc}\" ");
        b.Append(parteRfc).Append(' ');
        // Any content value other than Cfdi is sent as Metadata.
        b.Append($"TipoSolicitud=\"{(s.Contenido == TipoContenidoCfdi.Cfdi ? "CFDI" : "Metadata")}\"");
        b.Append("></des:solicitud>");
        b.Append("</des:SolicitaDescarga>");

        return b.ToString();
    }

    // SOBRE 2: preguntar cómo va.
    /// <summary>
    /// Cuerpo del sobre que pregunta el estado de una solicitud, con el RFC y el
    /// id que devolvió el SAT al aceptarla.
    /// </summary>
    public static string CuerpoVerificacion(string rfcSolicitante, string idSolicitud, out string motivo)
    {
        motivo = "";

        if (!DiotCalculo.RfcTieneForma(rfcSolicitante))
        {
            motivo = $"El RFC «{rfcSolicitante}» no tiene forma de RFC.";
            return "";
        }

        if (string.IsNullOrWhiteSpace(idSolicitud))
        {
            motivo = "Falta el id que devolvió la solicitud.";
            return "";
        }

        // The id is placed into the attribute without escaping, after only a Trim.
        return $"<des:VerificaSolicitudDescarga xmlns:des=\"{NsDes}\"><des:solicitud IdSolicitud=\"{idSolicitud.Trim()}\" RfcSolicitante=\"{rfcSolicitante.Trim().ToUpperInvariant()}\"></des:solicitud></des:VerificaSolicitudDescarga>";
    }

    // SOBRE 3: sacar el paquete.
    /// <summary>
    /// Cuerpo del sobre que pide el paquete cuando la solicitud ya está terminada.
    /// </summary>
    public static string CuerpoDescarga(string rfcSolicitante, string idPaquete, out string motivo)
    {
        motivo = "";

        if (!DiotCalculo.RfcTieneForma(rfcSolicitante))
        {
            motivo = $"El RFC «{rfcSolicitante}» no tiene forma de RFC.";
            return "";
        }

        if (string.IsNullOrWhiteSpace(idPaquete))
        {
            motivo = "Falta el id del paquete.";
            return "";
        }

        // Este namespace no es des.sat: es el que usa el servicio de descarga en sí.
        return $"<des:PeticionDescargaMasivaTercerosEntrada xmlns:des=\"{NsSat}\"><des:peticionDescarga IdPaquete=\"{idPaquete.Trim()}\" RfcSolicitante=\"{rfcSolicitante.Trim().ToUpperInvariant()}\"></des:peticionDescarga></des:PeticionDescargaMasivaTercerosEntrada>";
    }

    /// <summary>
    /// Envoltorio SOAP mínimo, con el Header vacío.
    /// </summary>
    public static string Sobre(string cuerpo)
        => $"<s:Envelope xmlns:s=\"{NsSoap}\"><s:Header/><s:Body>{cuerpo}</s:Body></s:Envelope>";

    /// <summary>
    /// El código de estado que devuelve el SAT, a su nombre. Si no es ninguno es
    /// que viene en otra versión de las API y no se sabe si es bueno o malo: no
    /// se da por terminada la descarga.
    /// </summary>
    public static EstadoSolicitud LeerEstado(string? codigo) => (codigo ?? "").Trim() switch
    {
        "1" => EstadoSolicitud.Aceptada,
        "2" => EstadoSolicitud.EnProceso,
        "3" => EstadoSolicitud.Terminada,
        "4" => EstadoSolicitud.Error,
        "5" => EstadoSolicitud.Rechazada,
        "6" => EstadoSolicitud.Vencida,
        _ => EstadoSolicitud.Desconocido,
    };

    /// <summary>
    /// Qué hacer a partir de ese estado, en palabras que lee el de la pantalla.
    /// </summary>
    public static string Explicar(EstadoSolicitud e) => e switch
    {
        EstadoSolicitud.Aceptada => "El SAT aceptó la solicitud. Todavía no hay paquetes: hay que volver a consultar.",
        EstadoSolicitud.EnProceso => "El SAT la está procesando. Vuelva a consultar en unos minutos.",
        EstadoSolicitud.Terminada => "Lista: ya se pueden descargar los paquetes.",
        EstadoSolicitud.Error => "El SAT reportó un error al procesarla. Hay que volver a solicitarla.",
        EstadoSolicitud.Rechazada => "Rechazada. Lo habitual es que ya haya una solicitud igual en proceso: espere a que termine en vez de volver a pedirla.",
        EstadoSolicitud.Vencida => "Venció. Los paquetes solo están disponibles unos días; hay que solicitarla de nuevo.",
        _ => "El SAT devolvió un estado que no se reconoce. No se da por buena la descarga.",
    };

    /// <summary>
    /// Solo con la solicitud terminada se descarga; un estado que no se
    /// reconozca no se da por bueno.
    /// </summary>
    public static bool SePuedeDescargar(EstadoSolicitud e) => e == EstadoSolicitud.Terminada;

    /// <summary>
    /// Invariant culture keeps the digits and separators the same whatever the machine's regional
    /// settings are.
    /// </summary>
    public static string F(DateTime d) => d.ToString(FormatoFecha,
        System.Globalization.CultureInfo.InvariantCulture);
}
