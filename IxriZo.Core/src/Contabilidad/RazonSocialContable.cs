using System.Globalization;
using System.Text.RegularExpressions;

namespace IxriZo.Core.Contabilidad;

/// <summary>
/// Reglas de la separación de contabilidades por razón social: qué RFC lleva el libro de cada caja,
/// cuándo empieza la separación y qué razones sociales se pueden guardar o borrar. Es la decisión en
/// seco —sin base de datos ni efectos— para que sea testeable.
/// </summary>
public static class RazonSocialContable
{
    /// <summary>
    /// Clave de configuración con la fecha de separación (<c>yyyy-MM-dd</c>, vacía = no separar).
    /// </summary>
    public const string ClaveSeparacion = "CONT_SEPARACION_RAZONES_DESDE";

    /// <summary>
    /// Las claves donde se busca el RFC de una caja, en el orden en que se consultan.
    /// </summary>
    public static readonly IReadOnlyList<string> ClavesRfc = ["EMISOR_RFC", "RFC"];

    /// <summary>RFC genéricos que el SAT reserva para el RECEPTOR: no sirven como RFC de una razón social.</summary>
    public static readonly IReadOnlyList<string> RfcGenericos = ["XAXX010101000", "XEXX010101000"];

    /// <summary>
    /// CultureInvariant keeps matching independent of the regional culture; input reaches it
    /// already normalized to upper case, so lower-case letters are never tested.
    /// </summary>
    private static readonly Regex FormatoRfc =
        new(@"^[A-ZÑ&]{3,4}[0-9]{6}[A-Z0-9]{3}$", RegexOptions.CultureInvariant);

    /// <summary>
    /// El RFC tal como se GUARDA y se COMPARA: sin espacios ni guiones, en mayúsculas. Así dos
    /// escrituras del mismo RFC no abren dos libros.
    /// </summary>
    public static string NormalizarRfc(string? rfc) => new string(
        (rfc ?? "").Where(c => !char.IsWhiteSpace(c) && c != '-').ToArray()).ToUpperInvariant();

    /// <summary>
    /// Que tenga la forma de un RFC: 12 caracteres una persona moral —3 letras, 6 dígitos de la
    /// fecha y 3 de homoclave— y 13 una física —4 letras, 6 dígitos y 3—. No prueba que el SAT lo
    /// haya dado: solo que no es un dedazo, que es lo que evita guardar «ASDF» y que el sistema
    /// factura bajo un RFC que no existe.
    /// </summary>
    public static bool RfcConFormato(string? rfc) => FormatoRfc.IsMatch(NormalizarRfc(rfc));

    /// <summary>
    /// El RFC del libro de una caja: por cada clave de <see cref="ClavesRfc"/>, el de <b>su</b> fila
    /// en <c>cfdi_cajas</c> cuando la tiene, si no el de <c>cfdi_global</c>, y a falta de ambos el del
    /// sistema. Vacío = no hay RFC.
    /// </summary>
    public static string RfcDeCaja(
        IReadOnlyDictionary<string, string>? cfdiCaja,
        IReadOnlyDictionary<string, string> cfdiGlobal,
        Func<string, string?> sistema)
    {
        // Order matters: EMISOR_RFC at every level (register, global, system) is tried before RFC
        // at any level, so a system EMISOR_RFC beats a register-level RFC.
        foreach (var clave in ClavesRfc)
        {
            // A key present in the register's own row wins even if its value is blank; then the
            // global row is not consulted for that key, and the lookup falls through to the system
            // value before trying the next key.
            var v = cfdiCaja is not null && cfdiCaja.TryGetValue(clave, out var rc) ? rc
                  : cfdiGlobal.TryGetValue(clave, out var rg) ? rg : null;
            if (!string.IsNullOrWhiteSpace(v)) return NormalizarRfc(v);

            var s = sistema(clave);
            if (!string.IsNullOrWhiteSpace(s)) return NormalizarRfc(s);
        }

        // Callers treat an empty string as "no RFC", never null.
        return "";
    }

    /// <summary>
    /// La fecha de separación guardada en la configuración (<c>yyyy-MM-dd</c>), o <c>null</c> si está
    /// vacía o no es válida. Se lee con la cultura invariante para no depender de la configuración regional.
    /// </summary>
    public static DateTime? LeerSeparacion(string? valor)
    {
        // Surrounding whitespace is tolerated, but the exact format is required: "2024-1-5" is
        // rejected and yields null, which the callers read as no separation.
        var base10 = (valor ?? "").Trim();
        return DateTime.TryParseExact(base10, "yyyy-MM-dd",
            CultureInfo.InvariantCulture, DateTimeStyles.None, out var fecha) ? fecha.Date : null;
    }

    /// <summary>El valor para la clave: la fecha en su forma canónica, o vacío para des-separar.</summary>
    public static string EscribirSeparacion(DateTime? fecha) => fecha?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "";

    /// <summary>
    /// Por qué <b>una</b> razón social no se puede guardar, o <c>null</c> si se puede:
    ///
    /// • Le falta el nombre.
    ///
    /// • Su RFC es el genérico del SAT, no tiene la forma de un RFC o ya es de otra razón social:
    ///   cada RFC lleva un solo libro.
    ///
    /// • La principal no deja de serlo sola ni se desactiva.
    ///
    /// • Con más de una razón social, todas necesitan su RFC.
    /// </summary>
    public static string? Validar(IReadOnlyList<RazonSocial> existentes, Propuesta p)
    {
        var nombre = (p.Nombre ?? "").Trim();
        if (nombre.Length == 0)
            return "Falta el nombre de la razón social: es el que encabeza la balanza y los estados financieros.";

        var rfc = NormalizarRfc(p.Rfc);
        // An empty RFC skips the format, generic and duplicate checks; whether it is allowed is
        // decided by the count rule below.
        if (rfc.Length > 0)
        {
            // Checked before the format test because the generic RFCs are well formed and would
            // otherwise pass.
            if (RfcGenericos.Contains(rfc))
                return $"«{rfc}» es el RFC genérico que el SAT reserva para el RECEPTOR (público en general o extranjero); una razón social que lleva contabilidad tiene su propio RFC.";

            if (!RfcConFormato(rfc))
                return $"«{rfc}» no tiene la forma de un RFC: 12 caracteres una persona moral (3 letras, 6 dígitos de la fecha y 3 de homoclave) o 13 una física (4 letras, 6 dígitos y 3).";

            // The proposal's own row is excluded so re-saving an entity with its unchanged RFC is
            // not reported as a duplicate of itself.
            var dueño = existentes.FirstOrDefault(r =>
                r.IdRazonSocial != p.IdRazonSocial && NormalizarRfc(r.Rfc) == rfc);
            // RazonSocial is a struct here, so FirstOrDefault yields a default value instead of
            // null when no other entity has this RFC; an id of 0 is what marks "no owner found",
            // which assumes real ids are never 0.
            if (dueño.IdRazonSocial != 0)
                return $"El RFC {rfc} ya es de «{dueño.Nombre}». Cada RFC lleva un solo libro.";
        }

        // A new entity has no id, so it has no previous state and cannot have been principal.
        var actual = p.IdRazonSocial is { } id ? (RazonSocial?)existentes.FirstOrDefault(r => r.IdRazonSocial == id) : null;
        var eraPrincipal = actual?.EsPrincipal == true;
        if (eraPrincipal && !p.EsPrincipal)
            return "Ésta es la razón social principal y no puede dejar de serlo sola: marque como principal a OTRA y ésta deja de serlo al guardarla.";
        // This also blocks creating or saving an entity that is both principal and inactive, not
        // only deactivating the current principal.
        if ((eraPrincipal || p.EsPrincipal) && !p.Activa)
            return "La razón social principal no se desactiva: es la que recibe todo lo anterior a la separación y lo que no se puede distinguir. Marque como principal a otra antes de desactivar ésta.";

        // Simulates the set after saving: every other entity plus the proposal with its normalized
        // RFC. With one existing entity without RFC and a new one with RFC, the count is 2 and the
        // existing one is reported as missing it.
        var quedan = existentes
            .Where(r => r.IdRazonSocial != p.IdRazonSocial)
            .Select(r => (r.Nombre, Rfc: NormalizarRfc(r.Rfc)))
            .Append((Nombre: nombre, Rfc: rfc))
            .ToList();
        // A single entity may keep an empty RFC; the rule only applies once there are two or more.
        if (quedan.Count > 1)
        {
            var sin = quedan.Where(x => x.Rfc.Length == 0).Select(x => $"«{x.Nombre}»").ToList();
            if (sin.Count > 0)
                return "Con más de una razón social, TODAS necesitan su RFC: es lo único con que se reconoce a quién pertenece cada caja (el RFC con que timbra). " +
                       $"Falta en {string.Join(", ", sin)}.";
        }

        return null;
    }

    /// <summary>
    /// Por qué una razón social no se puede borrar, o <c>null</c> si se puede. La principal no se
    /// borra, y una con pólizas o activos fijos tampoco: se DESACTIVA.
    /// </summary>
    public static string? ValidarBorrado(RazonSocial r, int polizas, int activosFijos)
    {
        // Checked before the counts, so a principal gets this message even when it also has
        // policies or fixed assets.
        if (r.EsPrincipal)
            return "La razón social principal no se borra: es la que recibe lo anterior a la separación y lo que no se puede distinguir.";

        if (polizas > 0 || activosFijos > 0)
        {
            var que = new List<string>();
            // Singular and plural are built separately: 1 gives "1 póliza", 3 gives "3 pólizas".
            if (polizas > 0) que.Add(polizas == 1 ? "1 póliza" : $"{polizas} pólizas");
            if (activosFijos > 0) que.Add(activosFijos == 1 ? "1 activo fijo" : $"{activosFijos} activos fijos");
            return $"«{r.Nombre}» ya tiene {string.Join(" y ", que)} en su libro: borrarla las dejaría sin dueño y la " +
                   $"balanza de ese RFC cambiaría sola. Lo que procede es DESACTIVARLA.";
        }

        return null;
    }

    /// <summary>
    /// Los datos de una razón social que se quiere guardar.
    /// </summary>
    public readonly record struct Propuesta(int? IdRazonSocial, string? Rfc, string? Nombre, bool EsPrincipal, bool Activa);

    /// <summary>
    /// El aviso que acompaña a un cambio de <c>CONT_SEPARACION_RAZONES_DESDE</c>: qué significa la
    /// fecha nueva y, si ya hay pólizas desde ella en el libro de la principal, que no se mueven solas.
    /// </summary>
    public static string? AvisoCambioSeparacion(DateTime? antes, DateTime? nueva, int polizasDesdeNueva, int razones)
    {
        if (nueva is null)
            return antes is not null
                ? "Se quita la fecha de separación: desde ahora TODO lo que se contabilice irá a la razón social principal. Lo ya asentado en las otras se queda donde está."
                : "Sin fecha de separación todo se contabiliza en la razón social principal.";

        // The stored form is yyyy-MM-dd but the message shows dd/MM/yyyy.
        var que = nueva.Value.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
        var msg = razones > 1
            ? $"A partir del {que}, cada documento se contabiliza en la razón social del RFC con que timbra su caja."
            : $"A partir del {que} se separaría la contabilidad, pero hoy hay una sola razón social: mientras no haya otra, todo sigue en la principal.";

        // Appended to either message above, so the warning also appears when only one entity
        // exists.
        if (polizasDesdeNueva > 0)
            msg += $" AVISO: ya hay {polizasDesdeNueva} póliza(s) desde esa fecha en el libro de la principal y NO se " +
                   $"mueven solas; si alguna es de otra razón social, anúlela y vuelva a contabilizar el documento.";

        return msg;
    }
}
