using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace IxriZo.Core.Fiscal;

/// <summary>
/// Revisión de los datos del cliente con los que se va a timbrar —RFC, razón social, código postal,
/// régimen fiscal y uso del CFDI— y diagnóstico del error que devuelve el SAT cuando un comprobante se
/// rechaza.
/// </summary>
/// <remarks>
/// Pura, sin ventanas ni base de datos, igual que <see cref="ClaveSat"/>, para poder probarla sin abrir
/// Avalonia. Esta clase no toca nada ya guardado: ni el pago de la venta ni el registro de facturación;
/// sólo da texto para mostrar y una lista de datos normalizada para que el formulario la use al
/// actualizar la ficha del cliente.
/// </remarks>
public static class ReceptorFactura
{
    /// <summary>Campo del receptor que se puede corregir desde el propio formulario de facturación.</summary>
    public enum Campo
    {
        /// <summary>El problema no es de un campo del receptor (certificado, timbres, sin conexión…).</summary>
        Ninguno,
        Nombre,
        Rfc,
        CodigoPostal,
        Regimen,
        UsoCfdi,
        FormaPago,
        MetodoPago,
        Correo,
    }

    /// <summary>Qué clase de error rechazó el SAT.</summary>
    public enum Naturaleza
    {
        /// <summary>Un dato del cliente, de la forma de pago o del método de pago que sí se puede corregir.</summary>
        DatoCorregible,

        /// <summary>
        /// Algo de la configuración fiscal de la empresa (certificado, sello, timbres disponibles,
        /// credenciales del PAC): no lo corrige el cajero y se le informa al administrador.
        /// </summary>
        Configuracion,

        /// <summary>No se pudo hablar con el PAC (sin internet, tiempo agotado): se reintenta después con el mismo folio.</summary>
        Comunicacion,

        /// <summary>El SAT rechazó el comprobante y no se reconoció el motivo: se muestra el mensaje tal cual.</summary>
        Desconocido,
    }

    private static readonly Regex RxRfc = new(
        @"^[A-ZÑ&]{3,4}\d{6}[A-Z\d]{3}$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly Regex RxCp = new(@"^\d{5}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex RxCorreo = new(@"^[^@\s;,]+@[^@\s;,]+\.[^@\s;,]+$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Sufijo del régimen de capital que muchos clientes escriben al final de su razón social
    /// ("… SA DE CV", "… S. DE R.L. DE C.V."). El SAT registra el nombre SIN él y rechaza la factura
    /// (CFDI40145) si no coincide con la Constancia de Situación Fiscal.
    /// </summary>
    private static readonly Regex RxRegimenCapital = new(
        @"[\s,]+(S\.?\s*A\.?\s*(P\.?\s*I\.?\s*)?(B\.?\s*)?DE\s+C\.?\s*V\.?|S\.?\s*(DE\s+)?R\.?\s*L\.?(\s*DE\s+C\.?\s*V\.?)?|S\.?\s*A\.?\s*S\.?|S\.?\s*C\.?\s*DE\s+R\.?\s*L\.?)\s*$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly Regex RxCodigoSat = new(
        @"CFDI\d{5}",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    // ------------------------------------------------------------------ datos del receptor

    /// <summary>¿La clave tiene el formato de un RFC de persona física (13) o moral (12)?</summary>
    public static bool RfcConFormatoValido(string? rfc)
    {
        if (string.IsNullOrWhiteSpace(rfc))
            return false;
        string limpio = rfc.Trim();
        // The regex accepts 3–4 letters + 6 digits + 3 characters, which already means 12 or 13
        // characters. The explicit length test just states both sizes. Casing is ignored, so
        // lowercase input passes.
        return (limpio.Length == 12 || limpio.Length == 13) && RxRfc.IsMatch(limpio);
    }

    /// <summary>
    /// ¿Es el RFC genérico nacional de venta al público en general (XAXX010101000)? El del extranjero
    /// (XEXX010101000) no cuenta.
    /// </summary>
    public static bool EsRfcGenericoNacional(string? rfc) =>
        string.Equals((rfc ?? string.Empty).Trim(), "XAXX010101000", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// ¿Es cualquiera de los RFC genéricos (nacional o extranjero)? El SAT les exige un código postal,
    /// un régimen fiscal y un uso del CFDI distintos a los de un cliente común.
    /// </summary>
    public static bool EsRfcGenerico(string? rfc) =>
        EsRfcGenericoNacional(rfc) || string.Equals(
            (rfc ?? string.Empty).Trim(), "XEXX010101000", StringComparison.OrdinalIgnoreCase);

    /// <summary>El RFC precedido de un espacio, para intercalarlo en un mensaje; vacío si no hay RFC.</summary>
    public static string ConRfc(string? rfc)
    {
        string limpio = (rfc ?? string.Empty).Trim();
        return limpio.Length == 0 ? string.Empty : " " + limpio;
    }

    /// <summary>
    /// Régimen fiscal del receptor para el XML: el de la ficha; si no hay y el RFC es genérico, el 616.
    /// Sin régimen para un cliente común se lanza una excepción con el mensaje para el cajero.
    /// </summary>
    public static string RegimenParaXml(string? rfc, string? regimenFicha)
    {
        string oficial = (regimenFicha ?? string.Empty).Trim();
        // A régimen in the ficha is used as given, even for a generic RFC. Forcing 616 is left to
        // Revisar.
        if (oficial.Length > 0)
            return oficial;

        if (EsRfcGenerico(rfc))
            return "616";            // venta al público en general: el único régimen válido para este RFC

        throw new InvalidOperationException(
            "El cliente" + ConRfc(rfc) + " no tiene capturado su régimen fiscal, y sin él el SAT rechaza " +
            "el comprobante. Captúrelo en la ficha del cliente tal como aparece en su Constancia de " +
            "Situación Fiscal y vuelva a timbrar: el comprobante quedó guardado con su folio.");
    }

    /// <summary>
    /// Código postal del domicilio fiscal para el XML del CFDI (atributo <c>DomicilioFiscalReceptor</c>).
    /// </summary>
    public static string CodigoPostalParaXml(string? rfc, string? cpFicha, string? lugarExpedicion)
    {
        string recibido = (cpFicha ?? string.Empty).Trim();
        // Uses EsRfcGenerico, so both the national and the foreign generic RFC take the expedition
        // postcode. For them the ficha value is not checked against the five-digit rule.
        if (EsRfcGenerico(rfc))
        {
            // Con RFC genérico el domicilio fiscal del receptor es el código postal de expedición; si no
            // se conoce, se usa el de la ficha.
            string lugar = (lugarExpedicion ?? string.Empty).Trim();
            // Falls back to the ficha value when the expedition postcode is empty, even if the
            // ficha value is itself empty. No exception is thrown on this path.
            return lugar.Length == 0 ? recibido : lugar;
        }

        if (RxCp.IsMatch(recibido))
            return recibido;

        // No se rellena con nada: se le dice al cajero qué dato de la ficha falta o está mal, para que
        // lo corrija y reintente.
        throw new InvalidOperationException(
            recibido.Length == 0
                ? "El cliente" + ConRfc(rfc) + " no tiene capturado el código postal de su domicilio " +
                  "fiscal, y sin él el SAT rechaza el comprobante. Captúrelo en la ficha del cliente (" +
                  "«Código postal») y vuelva a timbrar: el comprobante quedó guardado con su folio."
                : $"El código postal «{recibido}» del cliente{ConRfc(rfc)} no es válido: deben ser " +
                  "exactamente 5 dígitos. Corríjalo en la ficha del cliente y vuelva a timbrar: el " +
                  "comprobante quedó guardado con su folio.");
    }

    /// <summary>
    /// Clave SAT (lo que va antes del primer espacio o guion, en mayúsculas) de un texto de combo tipo
    /// «612 - Personas…». Los combos guardan el texto completo; la base de datos y el XML quieren la clave.
    /// </summary>
    public static string Clave(string? textoCombo)
    {
        string texto = (textoCombo ?? string.Empty).Trim();
        // Cuts at the first space or dash. For example "612 - Personas" gives "612" and
        // "g03-Gastos" gives "G03". When corte is 0 (text starts with a dash) or -1 (no
        // separator), the whole trimmed text is kept.
        int corte = texto.IndexOfAny([' ', '-']);
        return (corte > 0 ? texto[..corte] : texto).Trim().ToUpperInvariant();
    }

    /// <summary>
    /// Normaliza los datos de un receptor para guardarlos o compararlos: recorta, colapsa los espacios del
    /// nombre, deja el RFC en mayúsculas sin espacios ni guiones y reduce régimen y uso a su clave.
    /// </summary>
    public static Datos Normalizar(Datos d) => new(
        Colapsar(d.Nombre),
        (d.Rfc ?? string.Empty).Trim().Replace(" ", string.Empty).Replace("-", string.Empty).ToUpperInvariant(),
        (d.CodigoPostal ?? string.Empty).Trim(),
        Clave(d.Regimen),
        Clave(d.UsoCfdi),
        (d.Correo ?? string.Empty).Trim(),
        (d.LugarExpedicion ?? string.Empty).Trim());

    /// <summary>Espacios internos en blanco a uno solo.</summary>
    private static string Colapsar(string? s)
    {
        if (string.IsNullOrWhiteSpace(s))
            return string.Empty;
        var sb = new StringBuilder(s.Length);
        // basura marks that the previous character was whitespace, so a run like tab+space+newline
        // becomes one space. Trim runs first, so no leading or trailing space is ever produced.
        bool basura = false;
        foreach (char c in s.Trim())
        {
            if (char.IsWhiteSpace(c))
            {
                if (!basura)
                    sb.Append(' ');
                basura = true;
            }
            else
            {
                sb.Append(c);
                basura = false;
            }
        }
        return sb.ToString();
    }

    // ------------------------------------------------------------------ antes del timbrado

    /// <summary>Algo que falta o se ve mal en los datos del receptor.</summary>
    public sealed record Hallazgo(Campo Campo, string Mensaje, bool Bloquea);

    /// <summary>
    /// Lo que falta o se ve mal en los datos del receptor *antes* de mandar el CFDI. Un hallazgo con
    /// <c>Bloquea</c> detiene el timbrado; el resto sólo avisa (p. ej. un correo que no parece válido:
    /// la factura se genera igual, pero no se le puede enviar por correo).
    /// </summary>
    public static IReadOnlyList<Hallazgo> Revisar(Datos capturado)
    {
        // Checks run on normalized data. Spaces and dashes are stripped from the RFC before the
        // format test, so "GODE-561231 GR8" passes, and a combo text like "612 - Personas…" is
        // compared by its key "612".
        Datos d = Normalizar(capturado);
        var hallazgos = new List<Hallazgo>();
        // Only the national generic RFC turns on the 616/S01/expedition-postcode checks and turns
        // off the company-suffix warning below. The foreign generic RFC is checked like a common
        // client here, even though RegimenParaXml and CodigoPostalParaXml treat both as generic.
        bool generico = EsRfcGenericoNacional(d.Rfc);

        if (string.IsNullOrEmpty(d.Rfc))
            hallazgos.Add(new Hallazgo(Campo.Rfc,
                "Falta el RFC del cliente. Captúrelo tal como aparece en su Constancia de Situación " +
                "Fiscal, o use «Buscar cliente».", Bloquea: true));
        else if (!RfcConFormatoValido(d.Rfc))
            hallazgos.Add(new Hallazgo(Campo.Rfc,
                $"El RFC «{d.Rfc}» no tiene un formato válido: debe tener 13 caracteres si es persona " +
                "física o 12 si es persona moral (por ejemplo GODE561231GR8 o ABC010203XY1).",
                Bloquea: true));

        if (string.IsNullOrEmpty(d.Nombre))
            hallazgos.Add(new Hallazgo(Campo.Nombre, "Falta el nombre o razón social del cliente.", Bloquea: true));
        else if (!generico && RxRegimenCapital.IsMatch(d.Nombre))
            hallazgos.Add(new Hallazgo(Campo.Nombre,
                $"El nombre «{d.Nombre}» incluye el régimen de capital (como «S.A. de C.V.»). El SAT " +
                "registra la razón social SIN él y rechazará la factura si no coincide exactamente con " +
                "la Constancia de Situación Fiscal.", Bloquea: false));

        if (string.IsNullOrEmpty(d.CodigoPostal))
            hallazgos.Add(new Hallazgo(Campo.CodigoPostal,
                "Falta el código postal del domicilio fiscal del cliente.", Bloquea: true));
        else if (!RxCp.IsMatch(d.CodigoPostal))
            hallazgos.Add(new Hallazgo(Campo.CodigoPostal,
                $"El código postal «{d.CodigoPostal}» no es válido: deben ser exactamente 5 dígitos.",
                Bloquea: true));

        if (string.IsNullOrEmpty(d.Regimen))
            hallazgos.Add(new Hallazgo(Campo.Regimen,
                "Falta el régimen fiscal del cliente. Elíjalo tal como aparece en su Constancia de " +
                "Situación Fiscal.", Bloquea: true));

        if (string.IsNullOrEmpty(d.UsoCfdi))
            hallazgos.Add(new Hallazgo(Campo.UsoCfdi, "Falta el uso del CFDI.", Bloquea: true));

        if (!string.IsNullOrEmpty(d.Correo))
        {
            string[] correos = d.Correo.Split([';', ','], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            string? malo = correos.FirstOrDefault(c => !RxCorreo.IsMatch(c));
            if (malo is not null)
                hallazgos.Add(new Hallazgo(Campo.Correo,
                    $"El correo «{malo}» no parece válido; la factura se genera igual, pero no se le " +
                    "podrá enviar por correo.", Bloquea: false));
        }

        if (generico)
        {
            if (!string.IsNullOrEmpty(d.Regimen) && d.Regimen != "616")
                hallazgos.Add(new Hallazgo(Campo.Regimen,
                    "Con el RFC genérico XAXX010101000 el régimen fiscal debe ser " +
                    "«616 - Sin obligaciones fiscales».", Bloquea: true));
            if (!string.IsNullOrEmpty(d.UsoCfdi) && d.UsoCfdi != "S01")
                hallazgos.Add(new Hallazgo(Campo.UsoCfdi,
                    "Con el RFC genérico XAXX010101000 el uso del CFDI debe ser " +
                    "«S01 - Sin efectos fiscales».", Bloquea: true));
            // The postcode must equal the expedition postcode only when both are known and the
            // client's postcode already has a valid format. A malformed postcode is reported once
            // by the earlier check, not twice.
            if (!string.IsNullOrEmpty(d.CodigoPostal) && !string.IsNullOrEmpty(d.LugarExpedicion)
                && RxCp.IsMatch(d.CodigoPostal) && d.CodigoPostal != d.LugarExpedicion)
                hallazgos.Add(new Hallazgo(Campo.CodigoPostal,
                    "Con el RFC genérico XAXX010101000 el código postal del cliente debe ser el de " +
                    $"expedición de la factura ({d.LugarExpedicion}).", Bloquea: true));
        }

        return hallazgos;
    }

    /// <summary>Los hallazgos en un texto de dos párrafos para mostrar: primero los que bloquean.</summary>
    public static string Redactar(IReadOnlyList<Hallazgo> hallazgos)
    {
        // Null and empty both give "", so the caller can treat an empty string as "nothing to
        // show".
        if (hallazgos is null || hallazgos.Count == 0)
            return string.Empty;

        var sb = new StringBuilder();
        var bloquean = hallazgos.Where(h => h.Bloquea).ToList();
        var avisos = hallazgos.Where(h => !h.Bloquea).ToList();

        if (bloquean.Count > 0)
        {
            sb.AppendLine(bloquean.Count == 1
                ? "Antes de facturar hay que corregir un dato:"
                : $"Antes de facturar hay que corregir {bloquean.Count} datos:");
            foreach (Hallazgo h in bloquean)
                sb.AppendLine("• " + h.Mensaje);
        }

        if (avisos.Count > 0)
        {
            // A blank line separates warnings from blocking items only when a blocking paragraph
            // was written first.
            if (sb.Length > 0)
                sb.AppendLine();
            sb.AppendLine(avisos.Count == 1 ? "Revise también:" : "Revise también estos datos:");
            foreach (Hallazgo h in avisos)
                sb.AppendLine("• " + h.Mensaje);
        }

        // TrimEnd removes the trailing line break left by the last AppendLine.
        return sb.ToString().TrimEnd();
    }

    // ------------------------------------------------------------------ ficha recordada vs. captura

    /// <summary>
    /// Los datos del receptor tal como vienen cargados desde fuera, y lo que se decide capturar antes
    /// de timbrar, para saber si hay que actualizar la ficha del cliente y por qué campos.
    /// </summary>
    public sealed record Datos(
        string Nombre,
        string Rfc,
        string CodigoPostal,
        string Regimen,
        string UsoCfdi,
        string Correo,
        string LugarExpedicion);

    /// <summary>Un campo que cambió, con su valor antes y después (ya normalizados) y la etiqueta para mostrar.</summary>
    public sealed record Cambio(Campo Campo, string Etiqueta, string Antes, string Despues);

    /// <summary>
    /// Campos en los que lo capturado difiere de lo cargado. Un régimen o un uso del CFDI capturado
    /// vacío no borra el cargado; el correo se compara sin distinguir mayúsculas.
    /// </summary>
    public static IReadOnlyList<Cambio> Comparar(Datos cargado, Datos capturado)
    {
        Datos lo = Normalizar(cargado);
        Datos ahora = Normalizar(capturado);
        var diferencias = new List<Cambio>();

        // Nested helper so every field goes through the same rule. With vacioNoBorra an empty
        // captured value is skipped, so a blank combo never records a change that would wipe a
        // saved régimen or uso. Antes and despues keep their normalized form for the log.
        void Comparar0(Campo c, string etiqueta, string? x, string? y,
            bool vacioNoBorra = false, bool ignorarMayusculas = false)
        {
            string antes = x ?? string.Empty;
            string despues = y ?? string.Empty;
            if (vacioNoBorra && despues.Length == 0)
                return;
            bool iguales = ignorarMayusculas
                ? string.Equals(antes, despues, StringComparison.OrdinalIgnoreCase)
                : string.Equals(antes, despues, StringComparison.Ordinal);
            if (!iguales)
                diferencias.Add(new Cambio(c, etiqueta, antes, despues));
        }

        Comparar0(Campo.Nombre, "Nombre o razón social", lo.Nombre, ahora.Nombre);
        Comparar0(Campo.Rfc, "RFC", lo.Rfc, ahora.Rfc);
        Comparar0(Campo.CodigoPostal, "Código postal", lo.CodigoPostal, ahora.CodigoPostal);
        Comparar0(Campo.Regimen, "Régimen fiscal", lo.Regimen, ahora.Regimen, vacioNoBorra: true);
        Comparar0(Campo.UsoCfdi, "Uso del CFDI", lo.UsoCfdi, ahora.UsoCfdi, vacioNoBorra: true);
        Comparar0(Campo.Correo, "Correo", lo.Correo, ahora.Correo, ignorarMayusculas: true);
        return diferencias;
    }

    /// <summary>Resumen de los cambios, separados por punto y coma, para mostrar o dejarlo escrito en la bitácora.</summary>
    public static string DetalleBitacora(IReadOnlyList<Cambio> cambios) =>
        string.Join("; ", (cambios ?? Array.Empty<Cambio>()).Select(c =>
            $"{c.Etiqueta}: «{c.Antes}» → «{c.Despues}»"));

    // ------------------------------------------------------------------ después del timbrado

    /// <summary>Explicación de un rechazo del timbrado para el cajero.</summary>
    public sealed record Diagnostico(
        Campo Campo,
        Naturaleza Naturaleza,
        string Titulo,
        string QuePaso,
        string QueHacer,
        string? CodigoSat,
        string DetalleTecnico)
    {
        /// <summary>¿Es un dato corregible de un campo del propio formulario?</summary>
        public bool SeCorrigeAqui => Naturaleza == Naturaleza.DatoCorregible && Campo != Campo.Ninguno;
    }

    /// <summary>
    /// Traduce el error del PAC/SAT al vocabulario del cajero: dice qué dato está mal, en qué campo del
    /// formulario se corrige o quién lo arregla, y el código SAT aparte sólo para soporte.
    /// Reconoce los errores del SAT (CFDI4xxxx) y los del PAC (HTTP, internet, timbres, certificado).
    /// </summary>
    public static Diagnostico Interpretar(string? errorTimbrado, string? rfc = null)
    {
        string original = (errorTimbrado ?? string.Empty).Trim();

        // Búsqueda sin acentos y sin distinguir mayúsculas.
        string txt = SinAcentos(original).ToUpperInvariant();

        // El código del SAT, cuando el mensaje lo trae ("CFDI40145").
        var m = RxCodigoSat.Match(original.ToUpperInvariant());
        string? codigo = m.Success ? m.Value : null;

        string rfcTxt = string.IsNullOrWhiteSpace(rfc)
            ? "el RFC capturado"
            : "el RFC " + rfc.Trim().ToUpperInvariant();

        // Every receptor diagnosis shares the extracted code and the untrimmed original message as
        // technical detail. These local functions are built lazily and called only by the branch
        // that wins.
        Diagnostico Dato(Campo campo, string titulo, string quePaso, string queHacer) =>
            new(campo, Naturaleza.DatoCorregible, titulo, quePaso, queHacer, codigo, original);
        Diagnostico Nombre() => Dato(Campo.Nombre,
            "El nombre del cliente no coincide con el SAT",
            "El SAT tiene registrado otro nombre o razón social para " + rfcTxt + ".",
            "Escríbalo exactamente como aparece en la Constancia de Situación Fiscal del cliente: sin " +
            "«S.A. de C.V.» ni otro régimen de capital, sin abreviaturas, respetando acentos, puntos y " +
            "espacios.");
        Diagnostico Cp() => Dato(Campo.CodigoPostal,
            "El código postal no coincide con el SAT",
            "El código postal capturado no es el del domicilio fiscal que el SAT tiene registrado para " +
            rfcTxt + ".",
            "Capture el código postal que aparece en la Constancia de Situación Fiscal del cliente (no " +
            "el de su domicilio de entrega).");
        Diagnostico CpGenerico() => Dato(Campo.CodigoPostal,
            "El código postal debe ser el de expedición",
            "Con el RFC genérico XAXX010101000 el código postal del cliente tiene que ser el mismo del " +
            "lugar donde se expide la factura.",
            "Capture el código postal de expedición de esta sucursal, o facture a nombre de un cliente " +
            "con RFC propio.");
        Diagnostico Regimen() => Dato(Campo.Regimen,
            "El régimen fiscal del cliente no es válido",
            "El régimen fiscal elegido no corresponde a " + rfcTxt + " (persona física o moral) o no es " +
            "el que el SAT tiene registrado.",
            "Elija el régimen que aparece en la Constancia de Situación Fiscal del cliente. Con RFC " +
            "genérico debe ser «616 - Sin obligaciones fiscales».");
        Diagnostico Uso() => Dato(Campo.UsoCfdi,
            "El uso del CFDI no corresponde al cliente",
            "El uso del CFDI elegido no se permite para el régimen fiscal o el tipo de persona del " +
            "cliente.",
            "Elija otro uso del CFDI (por ejemplo «G03 - Gastos en general»); pregunte al cliente cuál " +
            "necesita. Con RFC genérico debe ser «S01 - Sin efectos fiscales».");
        Diagnostico Rfc() => Dato(Campo.Rfc,
            "El RFC no está registrado en el SAT",
            "El SAT no encuentra " + rfcTxt + " en su lista de contribuyentes activos: está mal escrito o " +
            "fue dado de baja.",
            "Compruebe el RFC letra por letra contra la Constancia de Situación Fiscal del cliente. Si " +
            "está bien escrito, el cliente tiene que aclararlo con el SAT.");
        Diagnostico RfcFormato() => Dato(Campo.Rfc,
            "El RFC no tiene un formato válido",
            Capitalizar(rfcTxt) + " no tiene el formato de un RFC.",
            "Debe tener 13 caracteres si es persona física o 12 si es persona moral. Revise que no le " +
            "sobren espacios ni guiones.");
        Diagnostico Forma() => Dato(Campo.FormaPago,
            "La forma de pago no es válida",
            "La forma de pago elegida no se permite con el método de pago del comprobante.",
            "Con «PPD - Pago en parcialidades o diferido» la forma debe ser «99 - Por definir»; con «PUE - " +
            "Pago en una sola exhibición» elija la forma con la que el cliente pagó.");
        Diagnostico Metodo() => Dato(Campo.MetodoPago,
            "El método de pago no es válido",
            "El método de pago elegido no corresponde al comprobante.",
            "Use «PUE» si el ticket ya está pagado y «PPD» si el cliente todavía debe una parte.");

        // A recognized SAT code wins over any wording in the message, because the code names the
        // field exactly. Unknown codes fall through to the text search but are still kept in the
        // diagnosis for support.
        switch (codigo)
        {
            case "CFDI40145":
                return Nombre();
            case "CFDI40147":
                return Cp();
            case "CFDI40148":
                return CpGenerico();
            case "CFDI40157" or "CFDI40158" or "CFDI40159":
                return Regimen();
            case "CFDI40160" or "CFDI40161" or "CFDI40162":
                return Uso();
            case "CFDI40143":
                return Rfc();
        }

        // Sin un código reconocido: se busca el motivo en el texto del mensaje.
        if (txt.Contains("DOMICILIOFISCALRECEPTOR"))
            return Cp();
        if (txt.Contains("REGIMENFISCALRECEPTOR"))
            return Regimen();
        if (txt.Contains("USOCFDI") || txt.Contains("USO CFDI") || txt.Contains("USO DEL CFDI"))
            return Uso();
        if (txt.Contains("NOMBRE DEL RECEPTOR") || txt.Contains("NOMBRE ASOCIADO")
            || Regex.IsMatch(txt, @"CAMPO NOMBRE\b"))
            return Nombre();
        // The format phrases must be tested before the broader "RFC DEL RECEPTOR" in the next
        // block. Otherwise "RFC DEL RECEPTOR INVALIDO" would be reported as an unregistered RFC
        // instead of a badly written one.
        if (txt.Contains("RFC DEL RECEPTOR INVALIDO") || txt.Contains("FORMATO DEL RFC"))
            return RfcFormato();
        // \bLCO\b needs word boundaries so that letters inside longer words do not trigger it.
        // Plain Contains is used where the phrase is long enough to be distinctive.
        if (txt.Contains("RFC INSCRITOS") || txt.Contains("L_RFC") || Regex.IsMatch(txt, @"\bLCO\b")
            || txt.Contains("RFC DEL RECEPTOR") || txt.Contains("NO EXISTE EN LA LISTA")
            || txt.Contains("NO SE ENCUENTRA EN LA LISTA"))
            return Rfc();
        if (Regex.IsMatch(txt, @"\bFORMAPAGO\b") || txt.Contains("FORMA DE PAGO") || txt.Contains("FORMA PAGO"))
            return Forma();
        if (Regex.IsMatch(txt, @"\bMETODOPAGO\b") || txt.Contains("METODO DE PAGO"))
            return Metodo();

        // ------------------------------------------------------------------ de la empresa, no del cajero

        if (txt.Contains("CERTIFICADO") || txt.Contains("CSD") || txt.Contains("SELLO")
            || txt.Contains("LLAVE PRIVADA") || txt.Contains(".KEY"))
            return new Diagnostico(Campo.Ninguno, Naturaleza.Configuracion,
                "Hay un problema con el certificado de sello digital",
                "El certificado de sello digital (CSD) de la empresa está vencido, no corresponde a su " +
                "llave o su contraseña es incorrecta.",
                "Avise al administrador: Configuración → Factura electrónica → «Validar sellos». La " +
                "factura quedó guardada con su folio y se timbra en cuanto se corrija.",
                codigo, original);
        if (txt.Contains("SALDO") || txt.Contains("TIMBRES") || txt.Contains("CREDITOS")
            || txt.Contains("SIN FOLIOS") || txt.Contains("FOLIOS DISPONIBLES"))
            return new Diagnostico(Campo.Ninguno, Naturaleza.Configuracion,
                "No hay timbres disponibles",
                "El proveedor de certificación (PAC) no tiene timbres disponibles para esta empresa.",
                "Avise al administrador para que contrate o recargue timbres con el proveedor. La " +
                "factura quedó guardada con su folio y se timbra después sin volver a capturarla.",
                codigo, original);
        // 401 is matched as a whole number so that it is not found inside longer digit runs. The
        // USUARIO test requires PAC in the same message, because "usuario" alone is too common.
        if (txt.Contains("DESHABILITADA") || txt.Contains("CONFIGURACION CFDI") || txt.Contains("API KEY")
            || (txt.Contains("USUARIO") && txt.Contains("PAC"))
            || txt.Contains("AUTENTICA") || Regex.IsMatch(txt, @"\b401\b") || txt.Contains("UNAUTHORIZED")
            || txt.Contains("TOKEN"))
            return new Diagnostico(Campo.Ninguno, Naturaleza.Configuracion,
                "La facturación electrónica no está configurada",
                "Esta caja no tiene completa la configuración de factura electrónica o las credenciales " +
                "del proveedor (PAC) no son válidas.",
                "Avise al administrador: Configuración → Factura electrónica. La factura quedó guardada " +
                "con su folio.",
                codigo, original);

        // No se pudo hablar con el PAC: se reintenta con el mismo folio cuando haya internet.
        if (txt.Contains("TIMEOUT") || txt.Contains("TIEMPO DE ESPERA") || txt.Contains("TIMED OUT")
            || txt.Contains("NO SUCH HOST") || txt.Contains("CONEXION") || txt.Contains("CONNECTION")
            || txt.Contains("UNREACHABLE") || Regex.IsMatch(txt, @"\b50[234]\b")
            || txt.Contains("SERVICE UNAVAILABLE") || txt.Contains("SSL") || txt.Contains("SOCKET"))
            return new Diagnostico(Campo.Ninguno, Naturaleza.Comunicacion,
                "No hubo comunicación con el servicio de timbrado",
                "No se pudo conectar con el proveedor de certificación (PAC): falla de internet o el " +
                "servicio no respondió.",
                "Revise la conexión a internet y presione «Facturar» de nuevo: se reintenta con el mismo " +
                "folio, sin generar otro.",
                codigo, original);

        return new Diagnostico(Campo.Ninguno, Naturaleza.Desconocido,
            "El timbrado fue rechazado",
            string.IsNullOrEmpty(original)
                ? "El proveedor de certificación no indicó el motivo."
                : Limitar(original, 400),
            "Revise los datos del cliente y del comprobante y presione «Facturar» de nuevo (se reintenta " +
            "con el mismo folio). Si el mensaje no es claro, envíelo a soporte.",
            codigo, original);
    }

    /// <summary>El texto del diagnóstico para mostrarlo, con cómo reintentarlo y el código del SAT por separado.</summary>
    public static string Redactar(Diagnostico d, bool reintentaConMismoFolio)
    {
        var sb = new StringBuilder();
        sb.AppendLine(d.QuePaso);
        sb.AppendLine();
        sb.AppendLine("Qué hacer: " + d.QueHacer);
        // The "correct it here" paragraph appears only when the field is on this form and the
        // caller really retries with the same folio. Otherwise the promise in the text would be
        // false.
        if (d.SeCorrigeAqui && reintentaConMismoFolio)
        {
            sb.AppendLine();
            sb.AppendLine("Corrija el dato marcado en esta misma ventana y presione «Facturar»: se " +
                          "actualiza la ficha del cliente y se reintenta el timbrado con el MISMO folio.");
        }
        if (!string.IsNullOrEmpty(d.CodigoSat))
        {
            sb.AppendLine();
            // Append instead of AppendLine, so the code is the last line. TrimEnd then only
            // removes the blank lines left when no code exists.
            sb.Append("Código del SAT: " + d.CodigoSat);
        }
        return sb.ToString().TrimEnd();
    }

    private static string Capitalizar(string s) =>
        s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s[1..];

    /// <summary>
    /// When the cut lands just after a space, TrimEnd removes it so that "…" is not preceded by a
    /// blank.
    /// </summary>
    private static string Limitar(string s, int max) =>
        s.Length <= max ? s : s[..max].TrimEnd() + "…";

    /// <summary>Pliega acentos y diéresis a su letra base: "válido" y "VALIDO" caen en la misma clave.</summary>
    private static string SinAcentos(string s)
    {
        // FormD splits "á" into "a" plus a combining accent. Dropping the NonSpacingMark
        // characters keeps the base letter, and FormC recomposes what remains. "Ñ" is also folded
        // to "N".
        string tramo = s.Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(tramo.Length);
        foreach (char c in tramo)
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                sb.Append(c);
        return sb.ToString().Normalize(NormalizationForm.FormC);
    }
}
