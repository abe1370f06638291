using System.Text;
using IxriZo.Core.Fiscal;

namespace IxriZo.Core.Crm;

/// <summary>
/// Las reglas del alta y conversión de prospectos.
///
/// <para>Un prospecto es un negocio al que todavía no se le vende nada. Estas
/// reglas fijan lo mínimo que se captura y buscan si el negocio ya está dado
/// de alta como prospecto o como cliente.</para>
///
/// <para><b>Devuelve texto, no llaves ni botones.</b> Vive aquí, en el núcleo
/// sin interfaz: lo puede pedir la ventana «Nuevo prospecto», el duplicado
/// antes de guardar o el reporte.
/// </para>
/// </summary>
public static class ProspectoCrm
{
    /// <summary>
    /// Campos del formulario del prospecto que <see cref="Revisar"/> puede
    /// señalar.
    /// </summary>
    public enum Campo
    {
        /// <summary>El nombre comercial (label «Sucursal»).</summary>
        NombreComercial = 0,
        /// <summary>Razón social (label «Razón Social»).</summary>
        RazonSocial = 1,
        /// <summary>RFC (label «RFC»).</summary>
        Rfc = 2,
        /// <summary>Persona de contacto (label «Entrevista con»).</summary>
        Contacto = 3,
        /// <summary>Teléfono.</summary>
        Telefono = 4,
        /// <summary>Correo.</summary>
        Correo = 5,
        /// <summary>Por dónde llegó (label «Tipo de origen»).</summary>
        Origen = 6,
        /// <summary>Vendedor que atiende (label «Vendedor»).</summary>
        Vendedor = 7,
        /// <summary>Código postal.</summary>
        CodigoPostal = 8,
        /// <summary>Número de sucursales operando.</summary>
        Sucursales = 9,
        /// <summary>Número de cajas/TPV.</summary>
        Cajas = 10,
    }

    /// <summary>
    /// Los datos que resuelve el formulario del prospecto, ya en tipo.
    /// </summary>
    /// <param name="NombreComercial">El «Sucursal».</param>
    /// <param name="RazonSocial">Razón social.</param>
    /// <param name="Rfc">RFC del negocio.</param>
    /// <param name="Contacto">Persona de contacto.</param>
    /// <param name="Telefono">Teléfono.</param>
    /// <param name="Correo">Correo electrónico.</param>
    /// <param name="IdOrigen">Por dónde llegó (<c>null</c> si no se elige).</param>
    /// <param name="IdVendedor">Vendedor que atiende.</param>
    /// <param name="CodigoPostal">Código postal (<c>null</c> si no se captura).</param>
    /// <param name="NumSucursales">Sucursales operando (<c>null</c> si no se indica).</param>
    /// <param name="NumCajas">Cajas/TPV (<c>null</c> si no se indica).</param>
    public sealed record Datos(
        string? NombreComercial,
        string? RazonSocial,
        string? Rfc,
        string? Contacto,
        string? Telefono,
        string? Correo,
        int? IdOrigen,
        int? IdVendedor,
        string? CodigoPostal,
        int? NumSucursales,
        int? NumCajas);

    /// <summary>
    /// Un solo motivo: qué campo, y por qué.
    /// </summary>
    /// <param name="Campo">El campo del formulario que está mal.</param>
    /// <param name="Motivo">Lo que ve la persona.</param>
    public sealed record Hallazgo(Campo Campo, string Motivo);

    /// <summary>
    /// Qué tipo de registro choca con el que se captura.
    /// </summary>
    public enum Origen
    {
        /// <summary>Otro prospecto (el embudo de ventas).</summary>
        Prospecto = 0,

        /// <summary>Un cliente que ya opera con el punto de venta.</summary>
        Cliente = 1,
    }

    /// <summary>
    /// Un negocio ya dado de alta, como lo ve la búsqueda de duplicados: sus
    /// tres llaves y el tipo del registro.
    /// </summary>
    /// <param name="Origen">Si ya es cliente (ganado) o solo prospecto.</param>
    /// <param name="Id">Identificador de la tabla de origen.</param>
    /// <param name="Nombre">Con el que aparece en la lista o en el aviso.</param>
    /// <param name="Rfc">RFC, o <c>null</c> si no lo tiene.</param>
    /// <param name="Telefono">Teléfono, o <c>null</c> si no lo tiene.</param>
    /// <param name="Correo">Correo, o <c>null</c> si no lo tiene.</param>
    public sealed record Candidato(
        Origen Origen,
        int Id,
        string? Nombre,
        string? Rfc,
        string? Telefono,
        string? Correo);

    /// <summary>Un candidato junto con el o los campos que coinciden.</summary>
    /// <param name="Candidato">El registro ya dado de alta.</param>
    /// <param name="Campos">Nombres de los campos que se repiten («RFC», «teléfono», «correo»), en orden fijo.</param>
    public sealed record Coincidencia(
        Candidato Candidato,
        IReadOnlyList<string> Campos);

    /// <summary>
    /// Lo que falta o está mal en esos datos. Vacía si se puede guardar. El
    /// orden sigue el del formulario.
    /// </summary>
    /// <param name="d">Lo que resuelve el formulario.</param>
    /// <returns>Los campos que hay que corregir, vacía si no hay nada que arreglar.</returns>
    public static IReadOnlyList<Hallazgo> Revisar(Datos d)
    {
        var hallazgos = new List<Hallazgo>();

        if (Vacio(d.NombreComercial))
        {
            hallazgos.Add(new Hallazgo(Campo.NombreComercial,
                "Falta el nombre comercial: es como aparece el prospecto en el embudo."));
        }

        if (Vacio(d.Contacto))
        {
            hallazgos.Add(new Hallazgo(Campo.Contacto,
                "Falta el contacto principal: a quién se le llama."));
        }

        // Una sola de las dos llaves alcanza para saber el negocio; sin
        // ninguna no hay cómo darle seguimiento.
        var telefono = NormalizarTelefono(d.Telefono);
        var correo = (d.Correo ?? string.Empty).Trim();

        // The raw fields are tested here, not the normalized ones. A phone made only of letters is
        // not considered empty, so it is reported below as having fewer than 10 digits instead.
        if (Vacio(d.Telefono) && Vacio(d.Correo))
        {
            hallazgos.Add(new Hallazgo(Campo.Telefono,
                "Capture al menos un teléfono o un correo: sin ninguno no hay cómo darle seguimiento."));
        }

        // The length is counted on digits only, so separators and the «+52» prefix do not add to
        // the count. «55 6123-4567» has ten digits and passes.
        if (!Vacio(d.Telefono) && telefono.Length < 10)
        {
            hallazgos.Add(new Hallazgo(Campo.Telefono,
                "El teléfono tiene menos de 10 dígitos."));
        }

        if (!Vacio(d.Correo) && !CorreoConFormato(correo))
        {
            hallazgos.Add(new Hallazgo(Campo.Correo,
                "El correo no tiene forma de correo (falta la @ o el dominio)."));
        }

        // The RFC is normalized before validation, so hyphens, spaces and lowercase letters in the
        // capture are not reported. The generic RFC is not flagged here, because it is only
        // excluded when comparing.
        if (!Vacio(d.Rfc) && !ReceptorFactura.RfcConFormatoValido(NormalizarRfc(d.Rfc)))
        {
            hallazgos.Add(new Hallazgo(Campo.Rfc,
                "El RFC no tiene el formato del SAT (12 caracteres una empresa, 13 una persona física)."));
        }

        // Zero or negative ids count as not chosen, just like null.
        if (d.IdOrigen is null or <= 0)
        {
            hallazgos.Add(new Hallazgo(Campo.Origen,
                "Elija por dónde llegó el prospecto: es lo que dice el reporte de qué canal trae ventas."));
        }

        // Same rule as for origin: only a positive id counts as a chosen salesperson.
        if (d.IdVendedor is null or <= 0)
        {
            hallazgos.Add(new Hallazgo(Campo.Vendedor,
                "Elija el vendedor que atiende al prospecto."));
        }

        var cp = (d.CodigoPostal ?? string.Empty).Trim();
        // An empty or all-space postal code is allowed. Once something is entered, it must be
        // exactly five ASCII digits.
        if (cp.Length > 0 && (cp.Length != CodigoPostalDigitos || !cp.All(char.IsAsciiDigit)))
        {
            hallazgos.Add(new Hallazgo(Campo.CodigoPostal,
                "El código postal son 5 dígitos."));
        }

        // A lifted comparison with null is false, so an empty count passes. Only an entered value
        // below zero is flagged.
        if (d.NumSucursales < 0)
        {
            hallazgos.Add(new Hallazgo(Campo.Sucursales,
                "El número de sucursales no puede ser negativo."));
        }

        // Same rule as for branches: null passes and only a negative value is flagged.
        if (d.NumCajas < 0)
        {
            hallazgos.Add(new Hallazgo(Campo.Cajas,
                "El número de cajas no puede ser negativo."));
        }

        return hallazgos;
    }

    /// <summary>
    /// Lo mismo que <see cref="Revisar"/>, más lo que hace falta para que el
    /// registro sea un cliente. Un prospecto sin razón social sí entra al
    /// embudo, pero no se puede facturar.
    /// </summary>
    /// <param name="d">Lo que resuelve el formulario.</param>
    /// <returns>Los campos que hay que corregir, vacía si no hay nada que arreglar.</returns>
    public static IReadOnlyList<Hallazgo> RevisarConversion(Datos d)
    {
        // ToList copies the base findings, so adding the company name finding does not touch the
        // list that Revisar returned. That finding always goes last, after the ones in form order.
        var hallazgos = Revisar(d).ToList();

        if (Vacio(d.RazonSocial))
        {
            hallazgos.Add(new Hallazgo(Campo.RazonSocial,
                "Para convertirlo en cliente falta la razón social: es el nombre con el que se le factura."));
        }

        return hallazgos;
    }

    /// <summary>
    /// Redacta los hallazgos para la barra de avisos, una viñeta por motivo.
    /// </summary>
    /// <param name="hallazgos">Lo que devolvió <see cref="Revisar"/> o <see cref="RevisarConversion"/>.</param>
    /// <returns>
    /// Un motivo por línea, cada uno con su viñeta; vacío si no hay hallazgos.
    /// </returns>
    public static string Redactar(IReadOnlyList<Hallazgo> hallazgos)
    {
        // Without findings the result is empty, not a bare bullet. Lines are joined with the
        // platform's line break.
        return hallazgos.Count == 0
            ? string.Empty
            : string.Join(Environment.NewLine, hallazgos.Select(h => $"• {h.Motivo}"));
    }

    /// <summary>
    /// Busca los candidatos de <paramref name="candidatos"/> que coinciden con
    /// lo que se está capturando. Coinciden por RFC (solo un RFC real; el
    /// genérico es de todo el mundo), por teléfono o por correo.
    /// </summary>
    /// <param name="rfc">RFC capturado, o <c>null</c> si está vacío.</param>
    /// <param name="telefono">Teléfono capturado, o <c>null</c> si está vacío.</param>
    /// <param name="correo">Correo capturado, o <c>null</c> si está vacío.</param>
    /// <param name="candidatos">Los clientes y prospectos que hay que comparar.</param>
    /// <param name="excluirProspecto">
    /// El prospecto que se está editando, si lo hay: un registro no se compara
    /// consigo mismo. Los clientes nunca se excluyen por id.
    /// </param>
    /// <returns>
    /// Los candidatos ordenados: primero los que repiten más campos, y a
    /// igualdad de campos, primero los <c>Cliente</c> (ganados).
    /// </returns>
    public static IReadOnlyList<Coincidencia> Buscar(
        string? rfc,
        string? telefono,
        string? correo,
        IEnumerable<Candidato>? candidatos,
        int? excluirProspecto = null)
    {
        var rfcN = NormalizarRfcComparable(rfc);
        var telN = NormalizarTelefonoComparable(telefono);
        var correoN = NormalizarCorreoComparable(correo);

        var hallazgos = new List<Coincidencia>();
        // A null list of candidates is treated as empty and returns no matches.
        foreach (var c in candidatos ?? [])
        {
            // Ids are only unique within their own table. That is why the exclusion applies to
            // prospects only: a client with the same number as the prospect being edited is still
            // a different business and is still compared. A null, zero or negative
            // excluirProspecto excludes nothing.
            if (c.Origen == Origen.Prospecto && excluirProspecto is > 0 && c.Id == excluirProspecto)
            {
                continue;
            }

            var campos = new List<string>();

            // Each key only counts when it normalized to something comparable. Two empty or
            // generic RFCs therefore never make a match.
            if (rfcN.Length > 0 && rfcN == NormalizarRfcComparable(c.Rfc))
            {
                campos.Add("RFC");
            }

            // Phones shorter than ten digits become empty and can never match anything.
            if (telN.Length > 0 && telN == NormalizarTelefonoComparable(c.Telefono))
            {
                campos.Add("teléfono");
            }

            // Both sides are lowercased and trimmed, so a difference only in case or surrounding
            // spaces still counts as the same email.
            if (correoN.Length > 0 && correoN == NormalizarCorreoComparable(c.Correo))
            {
                campos.Add("correo");
            }

            if (campos.Count > 0)
            {
                hallazgos.Add(new Coincidencia(c, campos));
            }
        }

        // Matches that repeat more fields come first, and within that, clients come before
        // prospects. The final ordering by Id makes equal matches come out in the same order on
        // every call, so the notice text stays stable.
        return [.. hallazgos
            .OrderByDescending(x => x.Campos.Count)
            .ThenBy(x => x.Candidato.Origen == Origen.Cliente ? 0 : 1)
            .ThenBy(x => x.Candidato.Id)];
    }

    /// <summary>
    /// Redacta las coincidencias para el aviso de duplicado: una viñeta por
    /// registro, hasta <paramref name="maximo"/>, y el resto resumido.
    /// </summary>
    /// <param name="coincidencias">Lo que devolvió <see cref="Buscar"/>.</param>
    /// <param name="maximo">Cuántos registros se listan uno por uno.</param>
    /// <returns>El texto del aviso; vacío si no hay coincidencias.</returns>
    public static string Explicar(IReadOnlyList<Coincidencia>? coincidencias, int maximo = 5)
    {
        // Both null and empty return an empty text, so the caller can show nothing.
        if (coincidencias is null || coincidencias.Count == 0)
        {
            return string.Empty;
        }

        var texto = new StringBuilder();
        // The heading changes between singular and plural and counts every match, including the
        // ones not listed below.
        texto.AppendLine(coincidencias.Count == 1
            ? "Ya hay un registro con los mismos datos:"
            : $"Ya hay {coincidencias.Count} registros con los mismos datos:");

        // Take with a maximo of zero or less lists no records, and the summary line below still
        // reports the remainder.
        foreach (var c in coincidencias.Take(maximo))
        {
            var tipo = c.Candidato.Origen == Origen.Cliente ? "Cliente" : "Prospecto";
            texto.AppendLine($"• {tipo} «{c.Candidato.Nombre}» (mismo {string.Join(", ", c.Campos)})");
        }

        if (coincidencias.Count > maximo)
        {
            // For example, 8 matches with maximo 5 list five and end with «…y 3 más.».
            texto.AppendLine($"• …y {coincidencias.Count - maximo} más.");
        }

        // The client advice is added if any match is a client, even one beyond maximo that was not
        // listed.
        if (coincidencias.Any(x => x.Candidato.Origen == Origen.Cliente))
        {
            texto.AppendLine("Si ya es cliente, no hace falta prospectarlo: véndale desde su ficha de cliente.");
        }

        // AppendLine leaves a final line break, and TrimEnd removes it so the notice does not end
        // on an empty line.
        return texto.ToString().TrimEnd();
    }

    /// <summary>
    /// El RFC capturado en mayúsculas, sin guiones ni espacios
    /// (<c>admon-0101 042 4f7</c> → <c>ADMON01010424F7</c>).
    /// <see cref="NormalizarRfcComparable"/> es esto más fino para comparar.
    /// </summary>
    /// <param name="rfc">El RFC capturado.</param>
    /// <returns>El RFC normalizado; <see cref="string.Empty"/> si no trae ninguno.</returns>
    public static string NormalizarRfc(string? rfc)
    {
        // Only whitespace and hyphens are removed. Any other character stays and then fails the
        // format check.
        return new string((rfc ?? string.Empty).Where(ch => !char.IsWhiteSpace(ch) && ch != '-').ToArray()).ToUpperInvariant();
    }

    /// <summary>
    /// Lo mismo que <see cref="NormalizarRfc"/>, pero vacío si el RFC no sirve
    /// para comparar: el genérico (es el mismo para todo el mundo) o uno sin
    /// el formato del SAT. Este es el que se compara.
    /// </summary>
    /// <param name="rfc">El RFC capturado.</param>
    /// <returns>El RFC normalizado para comparar; <see cref="string.Empty"/> si no aplica.</returns>
    public static string NormalizarRfcComparable(string? rfc)
    {
        var normalizado = NormalizarRfc(rfc);
        // A generic RFC or one that does not have the format becomes empty. This stops every
        // generic-RFC record from matching every other one.
        return normalizado.Length == 0
               || ReceptorFactura.EsRfcGenerico(normalizado)
               || !ReceptorFactura.RfcConFormatoValido(normalizado)
            ? string.Empty
            : normalizado;
    }

    /// <summary>
    /// Deja solo los dígitos del teléfono (<c>55 6123-4567</c> →
    /// <c>5561234567</c>).
    /// </summary>
    /// <param name="telefono">El teléfono capturado.</param>
    /// <returns>Solo los dígitos; vacío si no trae ninguno.</returns>
    public static string NormalizarTelefono(string? telefono)
    {
        // Only ASCII digits 0–9 are kept, so other Unicode digits are also dropped.
        return new string((telefono ?? string.Empty).Where(char.IsAsciiDigit).ToArray());
    }

    /// <summary>
    /// Los diez últimos dígitos del teléfono, que es con el número que se
    /// marca: «+52 (55) 6123-4567» y «5561234567» son el mismo teléfono. Un
    /// número de menos de diez dígitos no sabría compararse, así que vacío.
    /// </summary>
    /// <param name="telefono">El teléfono capturado.</param>
    /// <returns>Los diez últimos dígitos, o <see cref="string.Empty"/> si no alcanzan.</returns>
    public static string NormalizarTelefonoComparable(string? telefono)
    {
        var digitos = NormalizarTelefono(telefono);
        // Taking the last ten digits drops country prefixes. For example, «+52 (55) 6123-4567»
        // yields 525561234567, which becomes 5561234567 and so equals the plain capture.
        return digitos.Length < 10
            ? string.Empty
            : digitos[^10..];
    }

    /// <summary>
    /// El correo en minúsculas y sin espacios alrededor, para que el mismo
    /// correo salga igual aunque se capture de otra manera. Vacío si no tiene
    /// forma de correo.
    /// </summary>
    /// <param name="correo">El correo capturado.</param>
    /// <returns>El correo normalizado; vacío si no tiene forma de correo.</returns>
    public static string NormalizarCorreoComparable(string? correo)
    {
        // Lowercasing uses the invariant culture, so the result does not depend on the machine's
        // language setting.
        var normalizado = (correo ?? string.Empty).Trim().ToLowerInvariant();
        return !CorreoConFormato(normalizado)
            ? string.Empty
            : normalizado;
    }

    /// <summary>
    /// Que el texto <em>se vea</em> como correo: una sola «@», con algo antes
    /// de ella y antes del punto del dominio, sin espacios ni otro correo pegado.
    /// </summary>
    /// <param name="c">El correo ya recortado.</param>
    /// <returns><c>true</c> si tiene forma de correo.</returns>
    private static bool CorreoConFormato(string c)
    {
        var arroba = c.IndexOf('@');
        // Index zero would mean nothing comes before the @. Requiring the first and last @ to be
        // at the same position rules out a second @.
        return arroba > 0
               && arroba == c.LastIndexOf('@')
               && c.IndexOf('.', arroba) > arroba + 1
               && !c.EndsWith('.')
               && !c.Any(char.IsWhiteSpace)
               && c.IndexOfAny([';', ',']) < 0;
    }

    /// <summary>Un código postal en México son cinco dígitos.</summary>
    private const int CodigoPostalDigitos = 5;

    /// <summary>
    /// Vacío, <c>null</c> o nada más con espacios.
    /// </summary>
    private static bool Vacio(string? s) => string.IsNullOrWhiteSpace(s);
}
