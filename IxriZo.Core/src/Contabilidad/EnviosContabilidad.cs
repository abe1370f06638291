namespace IxriZo.Core.Contabilidad;

/// <summary>Un acuse que ya se registró: lo que «Antes» usa para obligar a usar
/// COMPLEMENTARIA cuando la balanza de ese mes ya se entregó y el SAT la aceptó.</summary>
/// <param name="Tipo">CT / BN / BC / PL / XC / XF.</param>
public sealed record EnvioRegistrado(int Id, string Tipo, int Anio, int Mes, DateTime FechaGeneracion,
    EstadoAcuse Estado, string? NumeroOperacion = null, DateTime? FechaEnvio = null,
    string? NumOrdenTramite = null);

/// <summary>Contabilidad electrónica: los ACUSES del SAT.
///
/// El acuse vuelve por el portal del SAT y se captura a mano; con los acuses registrados se decide:
///
/// • si ya se entregó una balanza del mes y el SAT la aceptó, otra NORMAL no tiene caso — se
///   entrega COMPLEMENTARIA;
/// • si un archivo del mismo tipo, mes y número de orden de trámite ya fue aceptado.</summary>
public static class EnviosContabilidad
{
    /// <summary>Tipos de archivo y, a la derecha, su nombre — el mismo texto que aparece en los
    /// mensajes.</summary>
    public static IReadOnlyDictionary<string, string> Tipos { get; } = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["CT"] = "Catálogo de cuentas", ["BN"] = "Balanza normal", ["BC"] = "Balanza complementaria",
        ["PL"] = "Pólizas", ["XC"] = "Auxiliar de cuentas", ["XF"] = "Auxiliar de folios",
    };

    public const int MaxNumeroOperacion = 50;
    public const int MaxMotivo = 500;

    /// <summary>El tipo del archivo según los dos caracteres antes de «.xml» en su NOMBRE.
    /// "" si no es uno de los de <see cref="Tipos"/>.</summary>
    public static string TipoDeArchivo(string nombreArchivo)
    {
        // A null or blank name returns "", the same as an unknown type, so callers cannot tell the
        // two apart.
        var n = (nombreArchivo ?? "").Trim();
        if (!n.EndsWith(".xml", StringComparison.OrdinalIgnoreCase) || n.Length < 6) return "";
        // The length check above guarantees at least six characters, so "xx.xml" yields "XX"; the
        // upper-casing lets "ct.xml" and "CT.XML" map to the same type.
        var tipo = n.Substring(n.Length - 6, 2).ToUpperInvariant();
        return Tipos.ContainsKey(tipo) ? tipo : "";
    }

    private static bool EsBalanza(string t) => t is "BN" or "BC";

    /// <summary>
    /// Lo que los acuses ACEPTADOS del mismo mes dicen del envío que se va a hacer:
    ///
    /// • BALANZA normal: si ya hay una balanza aceptada del mes, el mensaje pide entregarla
    ///   COMPLEMENTARIA.
    ///
    /// • BALANZA complementaria: devuelve el Id de la balanza aceptada más reciente que corrige; si no
    ///   hay ninguna, el mensaje lo dice.
    ///
    /// • Los demás tipos: si ya hay uno aceptado del mismo tipo y número de orden de trámite, el
    ///   mensaje lo dice.
    ///
    /// Mensaje "" si no hay nada que objetar.</summary>
    public static (int? OperacionCorregida, string Mensaje) Antes(string tipo, int anio, int mes,
        IEnumerable<EnvioRegistrado> previos, string? numOrdenTramite = null)
    {
        // Only records for the same year and month are compared, and rejected or unacknowledged
        // ones are ignored further down, so a rejection never blocks a resend.
        var registrados = (previos ?? Enumerable.Empty<EnvioRegistrado>())
            .Where(p => p.Anio == anio && p.Mes == mes).ToList();
        // For example, mes 3 and anio 2024 give "03/2024".
        var mes2 = $"{mes:00}/{anio}";
        if (EsBalanza(tipo))
        {
            // The order is by send date, falling back to generation date, with the higher Id
            // breaking ties, so the most recent accepted balance is the one reported or corrected.
            var aceptada = registrados.Where(p => EsBalanza(p.Tipo) && p.Estado == EstadoAcuse.Aceptado)
                .OrderByDescending(p => p.FechaEnvio ?? p.FechaGeneracion).ThenByDescending(p => p.Id)
                .FirstOrDefault();
            if (tipo == "BN")
                return (null, aceptada == null ? ""
                    : $"La balanza de {mes2} ya se entregó y el SAT la aceptó ({Acuse(aceptada)}): una corrección se entrega " +
                      "como COMPLEMENTARIA, no como otra normal.");
            return aceptada != null
                ? (aceptada.Id, $"Corrige la balanza aceptada {Acuse(aceptada)}.")
                : (null, $"No hay una balanza de {mes2} aceptada registrada: la complementaria corrige una que ya se entregó. " +
                         "Si la normal se mandó fuera del sistema, capture su acuse en «Envíos de contabilidad electrónica».");
        }

        // Order numbers are compared trimmed and case-insensitive, and null equals blank, so two
        // sends without an order number count as the same.
        var yaAceptado = registrados.Where(p => p.Tipo == tipo && p.Estado == EstadoAcuse.Aceptado)
            .Where(p => string.Equals((p.NumOrdenTramite ?? "").Trim(), (numOrdenTramite ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(p => p.Id).FirstOrDefault();
        return (null, yaAceptado == null ? ""
            : $"{Tipos[tipo]} de {mes2}" + (string.IsNullOrWhiteSpace(numOrdenTramite) ? "" : " con " + numOrdenTramite!.Trim())
              + $" ya se entregó y el SAT lo aceptó ({Acuse(yaAceptado)}).");
    }

    private static string Acuse(EnvioRegistrado e)
        => (string.IsNullOrWhiteSpace(e.NumeroOperacion) ? "sin número de operación" : "operación " + e.NumeroOperacion!.Trim())
           + (e.FechaEnvio is { } f ? ", el " + f.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture) : "");

    /// <summary>"" si el acuse está completo; si no, la razón. El número de operación es lo que se
    /// busca después en el portal; un rechazo lleva su motivo.</summary>
    public static string ValidarAcuse(string? numeroOperacion, DateTime? fechaEnvio,
        EstadoAcuse estado, string? motivo, DateTime fechaGeneracion, DateTime hoy)
    {
        // The checks run in a fixed order and the first failing one is returned, so the user sees
        // one reason at a time.
        if (estado == EstadoAcuse.SinAcuse) return "Elija si el SAT ACEPTÓ o RECHAZÓ el envío.";
        var n = (numeroOperacion ?? "").Trim();
        if (n.Length == 0) return "Capture el número de operación del acuse: es con el que se busca en el portal del SAT.";
        if (n.Length > MaxNumeroOperacion) return $"El número de operación no puede pasar de {MaxNumeroOperacion} caracteres.";
        if (fechaEnvio is not { } f) return "Capture la fecha en que se envió.";
        // Only dates are compared, not times, so a send on the same day as generation passes even
        // if its time is earlier.
        if (f.Date < fechaGeneracion.Date)
            return $"La fecha de envío ({D(f)}) es anterior a la generación del archivo ({D(fechaGeneracion)}): " +
                   "el acuse es de otro archivo.";
        if (f.Date > hoy.Date) return "La fecha de envío (" + D(f) + ") es posterior a hoy.";

        var m = (motivo ?? "").Trim();
        if (estado == EstadoAcuse.Rechazado && m.Length == 0)
            return "Un rechazo lleva su motivo (lo dice el acuse): es lo que hay que corregir antes de volver a enviarlo.";
        // The length limit applies to accepted acknowledgements as well, whenever a motive is
        // given.
        if (m.Length > MaxMotivo) return $"El motivo no puede pasar de {MaxMotivo} caracteres.";
        return "";
    }

    private static string D(DateTime d) => d.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>El estado como texto para guardarlo; <see cref="Leer"/> hace lo inverso.</summary>
    public static string Texto(EstadoAcuse e) => e switch
    {
        EstadoAcuse.Aceptado => "Aceptado", EstadoAcuse.Rechazado => "Rechazado",
        _ => "SinAcuse",
    };
    /// <summary>
    /// Any unrecognised or blank text reads as SinAcuse, so the round trip with Texto only holds
    /// for exact, case-sensitive values.
    /// </summary>
    public static EstadoAcuse Leer(string? s) => (s ?? "").Trim() switch
    {
        "Aceptado" => EstadoAcuse.Aceptado, "Rechazado" => EstadoAcuse.Rechazado,
        _ => EstadoAcuse.SinAcuse,
    };

    /// <summary>El estado como se muestra.</summary>
    public static string Leyenda(EstadoAcuse e) => e switch
    {
        EstadoAcuse.Aceptado => "Aceptado", EstadoAcuse.Rechazado => "Rechazado",
        _ => "Sin acuse",
    };
}
