using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
namespace IxriZo.Core.Recargas;

/// <summary>
/// Redacción de los datos sensibles que pasan por los logs y las bitácoras del
/// canal de recargas.
///
/// <para>Los identificadores (<c>terminalId</c>, <c>clerkId</c>,
/// <c>merchantId</c>…) identifican a la terminal y al dueño ante Emida y no
/// deben copiarse completos a un log ni a mensajes de error.</para>
///
/// <para>Se enmascaran conservando los últimos 4 caracteres
/// (<c>***1234</c>), que sí sirven para soporte. Un valor de 4 caracteres o
/// menos se oculta por completo: mostrarlo no aportaría nada y sí filtraría.</para>
/// </summary>
public static class RedaccionSensible
{
    /// <summary>Marca con la que se sustituye un dato sensible en un texto.</summary>
    public const string Oculto = "***";

    private const int VisiblesAlFinal = 4;

    /// <summary>
    /// Campos cuyo valor se enmascara conservando los últimos 4 caracteres.
    /// Son identificadores, no secretos: sirven para que soporte cruce una
    /// operación y no se deben borrar por completo.
    /// </summary>
    public static IReadOnlyList<string> CamposParciales { get; } =
        new[] { "terminalId", "clerkId", "merchantId", "siteId", "transferAccount" };

    /// <summary>
    /// Campos cuyo valor se sustituye por completo. Son credenciales: ni
    /// siquiera los últimos 4 caracteres aportan nada y sí dejan parte del
    /// secreto.
    /// </summary>
    public static IReadOnlyList<string> CamposCompletos { get; } =
        new[] { "pin", "password", "passwd", "clave", "clerkPassword" };

    /// <summary>
    /// Tiempo máximo que puede tomar cada reemplazo de expresión regular al
    /// redactar un texto. Si se vence, salta <c>RegexMatchTimeoutException</c>
    /// y nunca se devuelve el texto original sin redactar.
    /// </summary>
    private static readonly TimeSpan LimiteRegex = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Redacta todos los datos sensibles de un texto, sin importar si aparece en
    /// XML, en JSON o escapado dentro de otro texto.
    ///
    /// <para>Es la única redacción que deben usar los logs y las bitácoras de
    /// recargas.</para>
    /// </summary>
    public static string Redactar(string texto)
    {
        if (string.IsNullOrEmpty(texto)) return string.Empty;

        string r = texto;
        // Partial masking runs before full masking, and the two field lists do not overlap. Each
        // replacement also skips values that already start with "***", so running Redactar twice
        // leaves the text unchanged.
        foreach (string campo in CamposParciales)
            r = RedactarCampo(r, campo, completo: false);
        foreach (string campo in CamposCompletos)
            r = RedactarCampo(r, campo, completo: true);

        // Recibo de venta (receipt_pin): se trata como secreto.
        return RedactarRecibo(r);
    }

    // Recibo de venta: el valor que sigue a «receipt_pin» y a su cierre de
    // etiqueta (normal o escapado) se sustituye por completo. Un valor vacío o
    // ya oculto se deja como está.
    private static string RedactarRecibo(string texto)
    {
        // The opening part allows at most 80 characters between "receipt_pin" and the tag close,
        // and those characters may not contain "receipt_". This keeps a match from running into a
        // different field. The close may be raw ">", "&gt;", or the doubly or triply escaped
        // forms.
        string r = Regex.Replace(
            texto,
            @"(receipt_pin(?:(?!receipt_)[^<\r\n]){0,80}?(?:&amp;amp;gt;|&amp;gt;|&gt;|>))([^<&\r\n]+)",
            m =>
            {
                string v = m.Groups[2].Value;
                // A blank value, or one already starting with "***", is returned untouched. This
                // keeps the redaction idempotent.
                if (v.Trim().Length == 0 || v.StartsWith(Oculto, StringComparison.Ordinal))
                    return m.Value;
                return m.Groups[1].Value + Oculto; // se suprime el valor, completo
            },
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant,
            LimiteRegex);
        return r;
    }

    /// <summary>
    /// Enmascara un valor concreto (útil para mensajes de excepción que ya traen
    /// el valor inline). Conserva los últimos 4 caracteres; un valor corto o
    /// vacío se oculta por completo.
    /// </summary>
    public static string Enmascarar(string? valor, bool completo = false)
    {
        // Trimming happens before measuring. Example: " 12345678 " becomes "***5678", while "1234"
        // becomes just "***".
        string v = (valor ?? string.Empty).Trim();
        // A null or blank value yields "" rather than "***", so no placeholder hides the fact that
        // the value was empty.
        if (v.Length == 0) return string.Empty;
        if (completo || v.Length <= VisiblesAlFinal) return Oculto;
        return Oculto + v.Substring(v.Length - VisiblesAlFinal);
    }

    /// <summary>
    /// Sustituye el valor de un campo por <see cref="Oculto"/>.
    ///
    /// <para>Cubre el campo como elemento XML (con o sin prefijo), como elemento
    /// XML escapado (<c>&amp;lt;campo&amp;gt;</c>), como propiedad JSON y como
    /// propiedad JSON escapada (<c>&amp;quot;</c>).</para>
    /// </summary>
    private static string RedactarCampo(string texto, string campo, bool completo)
    {
        // Field names are escaped before being inserted into the patterns, so any regex
        // metacharacters in a name match literally.
        string c = Regex.Escape(campo);

        // (<campo>) (cualquier contenido / escape) (</campo>), con o sin prefijo.
        // La forma escapada la captura el segundo patrón.
        // .Singleline para que un valor multilínea no quede intacto.
        string[] patrones =
        {
            @"(<\s*(?:\w+:)?" + c + @"\b[^>]*>)([^<]*)(<\s*/\s*(?:\w+:)?" + c + @"\s*>)",
            @"(&lt;\s*(?:\w+:)?" + c + @"\b(?:(?!&gt;).)*&gt;)((?:(?!&lt;).)*)(&lt;\s*/\s*(?:\w+:)?" + c + @"\s*&gt;)",
            @"(""" + c + @"""\s*:\s*"")([^""]*)("")",
            @"(&quot;" + c + @"&quot;\s*:\s*&quot;)((?:(?!&quot;).)*)(&quot;)",
        };

        string r = texto;
        foreach (string p in patrones)
        {
            // Each pattern runs on the output of the previous one. IgnoreCase makes "PIN" or
            // "TerminalID" match as well.
            r = Regex.Replace(
                r,
                p,
                m =>
                {
                    string valor = m.Groups[2].Value;
                    // Empty values are left as they are, so a missing setting still shows up as
                    // empty in the log instead of as masked.
                    if (valor.Trim().Length == 0) return m.Value;
                    if (valor.StartsWith(Oculto, StringComparison.Ordinal)) return m.Value;
                    return m.Groups[1].Value
                        + Enmascarar(valor, completo)
                        + m.Groups[3].Value;
                },
                RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant,
                LimiteRegex);
        }

        return r;
    }
}
