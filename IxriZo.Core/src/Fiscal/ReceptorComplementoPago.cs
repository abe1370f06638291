using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using IxriZo.Fiscal;

namespace IxriZo.Core.Fiscal;

/// <summary>
/// Lo que hay que conocer del receptor de un complemento de pago ANTES de timbrarlo.
/// Compara la ficha del cliente con el receptor que el SAT ya aceptó en facturas
/// timbradas del mismo RFC.
///
/// La ficha manda y esta revisión SOLO protege sus huecos: nunca sobrescribe un dato,
/// propone con fuente, y el cajero confirma y lo guarda. Cuando el CP de la ficha es
/// distinto del que aceptó el SAT no propone en silencio: el cajero elige con cuál se
/// timbra.
/// </summary>
public static class ReceptorComplementoPago
{
    /// <summary>El dato del RECEPTOR con el que el SAT aceptó una factura ya timbrada.</summary>
    public sealed record ReceptorAceptado(string Documento, DateTime? Fecha,
        string Rfc, string Nombre, string CodigoPostal, string Regimen);

    /// <summary>Lo que la ficha del cliente tiene capturado.</summary>
    public sealed record Ficha(string Rfc, string Nombre, string CodigoPostal, string Regimen,
        IReadOnlyList<string>? CopiasCp = null);

    public enum Veredicto
    {
        /// <summary>La ficha tiene lo necesario: se puede timbrar.</summary>
        Listo,

        /// <summary>RFC genérico: el CP del receptor es el de expedición y el régimen «616».</summary>
        RfcGenerico,

        /// <summary>
        /// A la ficha le falta un campo: sin él el SAT rechaza el complemento.
        /// </summary>
        FaltanDatos,

        /// <summary>
        /// El CP de la ficha es DISTINTO del que el SAT aceptó en una factura del mismo
        /// cliente: el cajero elige con cuál se timbra.
        /// </summary>
        CpDistinto,
    }

    public sealed record Revision(Veredicto Veredicto, IReadOnlyList<ReceptorFactura.Campo> Faltan,
        string? CpPropuesto, string? OrigenCpPropuesto, string? NombrePropuesto,
        string? RegimenPropuesto, ReceptorAceptado? Referencia, string Motivo)
    {
        /// <summary>
        /// Only these two verdicts allow stamping. FaltanDatos and CpDistinto need the cashier to
        /// act first.
        /// </summary>
        public bool SePuedeTimbrar => Veredicto is Veredicto.Listo or Veredicto.RfcGenerico;
    }

    /// <summary>
    /// El receptor con el que un CFDI quedó timbrado, leído de SU PROPIO XML: RFC, nombre,
    /// código postal y régimen. Sin fecha dada, se toma la del CFDI; sin documento, su
    /// serie y folio.
    /// </summary>
    public static ReceptorAceptado? DelXml(string documento, DateTime? fecha, string xml)
    {
        var cfdi = CfdiRepresentacionImpresa.Leer(xml);
        if (cfdi is null)
            return null;

        // Uppercased here and in Referencia so the RFC comparison does not depend on case. An
        // empty RFC yields no receptor.
        var rfc = (cfdi.Receptor.Rfc ?? string.Empty).Trim().ToUpperInvariant();
        if (rfc.Length == 0)
            return null;

        // The given date wins. If the CFDI date does not parse, it stays null, and Referencia then
        // sorts that invoice as the oldest.
        var fechaTimbrado = fecha
            ?? (DateTime.TryParse(cfdi.Fecha, CultureInfo.InvariantCulture, DateTimeStyles.None, out var f)
                ? f
                : (DateTime?)null);
        // Without a document, series and folio are concatenated: serie "A" and folio "123" give
        // "A123". If both are missing, it ends up empty, and DescribirFactura then just says "la
        // factura".
        var folio = (documento ?? string.Empty).Trim();
        if (folio.Length == 0)
            folio = (cfdi.Serie + cfdi.Folio).Trim();

        return new ReceptorAceptado(folio, fechaTimbrado, rfc,
            (cfdi.Receptor.Nombre ?? string.Empty).Trim(),
            (cfdi.Receptor.DomicilioFiscalReceptor ?? string.Empty).Trim(),
            ReceptorFactura.Clave(cfdi.Receptor.RegimenFiscalReceptor));
    }

    /// <summary>
    /// La referencia del SAT para COMPARAR (no para llenar): la factura más reciente
    /// entre las TIMBRADAS con ese RFC y un CP válido.
    /// </summary>
    public static ReceptorAceptado? Referencia(string? rfcFicha, IEnumerable<ReceptorAceptado> facturas)
    {
        var rfc = (rfcFicha ?? string.Empty).Trim().ToUpperInvariant();
        if (rfc.Length == 0)
            return null;
        // A null list counts as empty. Invoices whose CP is not valid are discarded here, so the
        // reference always has five digits.
        return (facturas ?? Enumerable.Empty<ReceptorAceptado>())
        .Where(f => f is not null
            && string.Equals(f.Rfc, rfc, StringComparison.OrdinalIgnoreCase)
            && EsCodigoPostal(f.CodigoPostal))
        // La más reciente gana. Documento (ordinal, no cultural) desempata para que
        // «la más reciente» no dependa del orden en que llegan las filas.
        .OrderByDescending(f => f.Fecha ?? DateTime.MinValue)
        .ThenByDescending(f => f.Documento, StringComparer.Ordinal)
        .FirstOrDefault();
    }

    public static Revision Revisar(Ficha? ficha, IEnumerable<ReceptorAceptado> facturas)
    {
        // A null ficha becomes an all-empty one, so it goes through the same checks instead of
        // throwing.
        ficha ??= new Ficha(null, null, null, null);

        var rfc = (ficha.Rfc ?? string.Empty).Trim().ToUpperInvariant();
        var nombre = (ficha.Nombre ?? string.Empty).Trim();
        var cp = (ficha.CodigoPostal ?? string.Empty).Trim();
        var regimen = ReceptorFactura.Clave(ficha.Regimen);

        // The generic RFC is checked first: it never reports missing fields or a CP mismatch,
        // because the XML takes the CP and regimen from elsewhere (see CodigoPostalParaXml and
        // RegimenParaXml).
        if (EsRfcGenerico(rfc))
        {
            return new Revision(Veredicto.RfcGenerico, Array.Empty<ReceptorFactura.Campo>(), null, null, null, null,
                null, "Con el RFC genérico " + rfc
                    + " el código postal del receptor es el de expedición y su régimen «616 - Sin obligaciones fiscales».");
        }

        // The reference is looked up before checking for gaps because it also feeds the proposals
        // when fields are missing.
        var referencia = Referencia(rfc, facturas);

        var faltan = new List<ReceptorFactura.Campo>();
        if (!EsCodigoPostal(cp))
            faltan.Add(ReceptorFactura.Campo.CodigoPostal);
        if (nombre.Length == 0)
            faltan.Add(ReceptorFactura.Campo.Nombre);
        if (regimen.Length == 0)
            faltan.Add(ReceptorFactura.Campo.Regimen);

        if (faltan.Count > 0)
        {
            string? cpPropuesto = null;
            string? origen = null;
            if (faltan.Contains(ReceptorFactura.Campo.CodigoPostal))
            {
                // An accepted invoice outranks the card's CP copies. The copies are looked at only
                // when no invoice with this RFC has a valid CP.
                if (referencia is not null)
                {
                    cpPropuesto = referencia.CodigoPostal;
                    origen = DescribirFactura(referencia);
                }
                else
                {
                    // Sin factura aceptada: solo una copia previa del CP en la ficha.
                    var copia = (ficha.CopiasCp ?? Array.Empty<string>()).Select(c => (c ?? string.Empty).Trim()).FirstOrDefault(EsCodigoPostal);
                    if (copia is not null)
                    {
                        cpPropuesto = copia;
                        origen = "la copia anterior del código postal en la ficha del cliente";
                    }
                }
            }

            // Name and regimen are proposed only from the reference, never from CP copies. They
            // are only proposed when the field is missing and the reference has a non-empty value.
            var nombrePropuesto = faltan.Contains(ReceptorFactura.Campo.Nombre)
                                  && referencia is not null && referencia.Nombre.Length > 0
                ? referencia.Nombre : null;
            var regimenPropuesto = faltan.Contains(ReceptorFactura.Campo.Regimen)
                                   && referencia is not null && referencia.Regimen.Length > 0
                ? referencia.Regimen : null;

            return new Revision(Veredicto.FaltanDatos, faltan, cpPropuesto, origen,
                nombrePropuesto, regimenPropuesto, referencia,
                MotivoFaltan(faltan, cp, cpPropuesto, origen));
        }

        // Reaching here means no field is missing, so both CPs are five digits. The ordinal
        // comparison means any difference, even a single digit, makes the cashier choose.
        if (referencia is not null && !string.Equals(referencia.CodigoPostal, cp, StringComparison.Ordinal))
        {
            return new Revision(Veredicto.CpDistinto, Array.Empty<ReceptorFactura.Campo>(), referencia.CodigoPostal,
                DescribirFactura(referencia), null, null, referencia,
                "La ficha del cliente dice código postal " + cp + ", pero el SAT aceptó "
                    + referencia.CodigoPostal + " en " + DescribirFactura(referencia) + ". Si el cliente no cambió de domicilio fiscal desde entonces, el SAT "
                    + "rechazaría el complemento con " + cp + ". Elija con cuál se timbra; el elegido queda en la ficha.");
        }

        return new Revision(Veredicto.Listo, Array.Empty<ReceptorFactura.Campo>(), null, null, null, null, referencia,
            referencia is not null
                ? "El código postal de la ficha (" + cp + ") es el que el SAT aceptó en " + DescribirFactura(referencia) + "."
                : "El código postal de la ficha es " + cp + "; no hay una factura timbrada con qué compararlo.");
    }

    public static string DescribirFactura(ReceptorAceptado r)
    {
        // With a date it reads, for example, "la factura A123 (05/03/2024)": always
        // day/month/year, whatever the culture.
        var documento = string.IsNullOrWhiteSpace(r.Documento) ? "la factura" : "la factura " + r.Documento.Trim();
        return r.Fecha is null
            ? documento
            : documento + " (" + r.Fecha.Value.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) + ")";
    }

    private static string MotivoFaltan(IReadOnlyList<ReceptorFactura.Campo> faltan,
        string cp, string? cpPropuesto, string? origen)
    {
        var partes = new List<string>();
        foreach (var campo in faltan)
        {
            // The message follows the order in which the fields were added to faltan: CP, name,
            // regimen.
            partes.Add(campo switch
            {
                ReceptorFactura.Campo.CodigoPostal
                    => cp.Length == 0 ? "el código postal de su domicilio fiscal"
                        : "un código postal válido (la ficha dice «" + cp + "» y deben ser 5 dígitos)",
                ReceptorFactura.Campo.Nombre => "su nombre o razón social",
                ReceptorFactura.Campo.Regimen => "su régimen fiscal",
                _ => campo.ToString(),
            });
        }

        // Only called with at least one missing field. Two fields give "a y b", and three give "a,
        // b y c".
        var lista = partes.Count switch
        {
            1 => partes[0],
            2 => partes[0] + " y " + partes[1],
            _ => string.Join(", ", partes.Take(partes.Count - 1)) + " y " + partes[^1],
        };

        var mensaje = "A la ficha del cliente le falta " + lista
            + ", y sin eso el SAT rechaza el complemento de pago.";
        // The source is mentioned only when a CP is proposed, and the cashier is always asked to
        // confirm it.
        if (cpPropuesto is not null)
            mensaje += " Se propone el código postal " + cpPropuesto + ", tomado de " + origen
                + "; confírmelo con la Constancia de Situación Fiscal del cliente.";
        return mensaje + " Lo que capture aquí se guarda en la ficha del cliente.";
    }

    /// <summary>
    /// Si el diagnóstico que el timbre arroja lo puede corregir el cajero SIN salirse de la
    /// ventana del complemento: el CP, el nombre o el régimen del receptor. Falso para
    /// CFDI40148.
    /// </summary>
    public static bool SeCorrigeEnVentana(ReceptorFactura.Diagnostico? d)
        => d?.SeCorrigeAqui == true
           && !string.Equals(d.CodigoSat, "CFDI40148", StringComparison.OrdinalIgnoreCase)
           && d.Campo is ReceptorFactura.Campo.CodigoPostal or ReceptorFactura.Campo.Nombre or ReceptorFactura.Campo.Regimen;

    /// <summary>
    /// Los hallazgos de la captura del POS que SÍ pertenecen al receptor del complemento:
    /// nombre, código postal y régimen. El resto de <see cref="ReceptorFactura.Revisar"/>
    /// no aplica.
    /// </summary>
    public static IReadOnlyList<ReceptorFactura.Hallazgo> RevisarCaptura(string? rfc, string? nombre, string? cp, string? regimen)
        => ReceptorFactura.Revisar(new ReceptorFactura.Datos(nombre, rfc, cp, regimen, "CP01", "", ""))
            .Where(h => h.Campo is ReceptorFactura.Campo.Nombre
                or ReceptorFactura.Campo.CodigoPostal or ReceptorFactura.Campo.Regimen)
            .ToList();

    /// <summary>
    /// El CP que se le escribe al complemento. Genérico → el del lugar de expedición, pase
    /// lo que pase con la ficha; identificado → el de su ficha, y SI FALTA O ES INVÁLIDO
    /// FALLA ANTES DE TIMBRAR en lugar de mandar un CP vacío que el SAT rechace después.
    /// </summary>
    public static string CodigoPostalParaXml(string? rfc, string? cpFicha, string lugarExpedicion)
    {
        // For the generic RFC the card's CP is ignored entirely. Lugar de expedición is returned
        // trimmed, and its format is not checked here.
        if (EsRfcGenerico(rfc))
            return (lugarExpedicion ?? string.Empty).Trim();

        var cp = (cpFicha ?? string.Empty).Trim();
        if (EsCodigoPostal(cp))
            return cp;

        // The exception is thrown before stamping. Its message tells apart a CP that is absent
        // from one that is present but not five digits.
        throw new InvalidOperationException(cp.Length == 0
            ? "El cliente" + ReceptorFactura.ConRfc(rfc) + " no tiene capturado el código postal de su domicilio fiscal, y sin él el SAT rechaza el complemento de pago. Captúrelo en la ficha del cliente («Código postal») y vuelva a timbrar."
            : "El código postal «" + cp + "» del cliente" + ReceptorFactura.ConRfc(rfc)
                + " no es válido: deben ser exactamente 5 dígitos. Corríjalo en la ficha del cliente y vuelva a timbrar.");
    }

    /// <summary>
    /// El régimen fiscal que se le escribe al complemento. Genérico → «616 - Sin
    /// obligaciones fiscales»; identificado → la clave de su ficha, y si falta FALLA ANTES
    /// DE TIMBRAR.
    /// </summary>
    public static string RegimenParaXml(string? rfc, string? regimenFicha)
    {
        // For the generic RFC it is always "616", whatever the card says.
        if (EsRfcGenerico(rfc))
            return "616";
        var clave = ReceptorFactura.Clave(regimenFicha);
        if (clave.Length > 0)
            return clave;

        throw new InvalidOperationException("El cliente" + ReceptorFactura.ConRfc(rfc)
            + " no tiene capturado su régimen fiscal, y sin él el SAT rechaza el complemento de pago. "
            + "Captúrelo en la ficha del cliente tal como aparece en su Constancia de Situación Fiscal y vuelva a timbrar.");
    }

    public static bool EsRfcGenerico(string? rfc)
        => ReceptorFactura.EsRfcGenerico(rfc);

    /// <summary>
    /// It trims before matching, so " 01234 " counts as valid. Null counts as empty and fails.
    /// </summary>
    public static bool EsCodigoPostal(string? cp) => RxCp.IsMatch((cp ?? string.Empty).Trim());

    // El código postal: cinco dígitos, nada más.
    private static readonly Regex RxCp = new(@"^\d{5}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
}
