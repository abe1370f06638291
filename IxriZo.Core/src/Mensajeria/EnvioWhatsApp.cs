using System.Linq;
using System.Text;

namespace IxriZo.Core.Mensajeria;

/// <summary>
/// <b>Cómo se entrega por WhatsApp el PDF del documento</b>.
/// </summary>
/// <remarks>
/// <list type="bullet">
/// <item><b>Automático</b> — cuando la caja tiene WhatsApp Cloud configurado.</item>
/// <item><b>Abriendo el chat</b> — sin WhatsApp Cloud se abre la conversación con el <b>mensaje ya escrito</b>
/// y el PDF queda listo para adjuntarlo.
/// </item>
/// </list>
/// <para>
/// Esta clase decide <b>la vía y arma el mensaje</b>; no habla con la red ni abre nada, para que se pruebe
/// sin red y sin un WhatsApp instalado.
/// </para>
/// </remarks>
public static class EnvioWhatsApp
{
    /// <summary>Lada de México, para un teléfono de diez dígitos sin indicativo.</summary>
    public const string LadaPaisDefault = "52";

    /// <summary>Dígitos mínimos de un número que vale la pena marcar.</summary>
    public const int DigitosMinimos = 10;

    /// <summary>WhatsApp no acepta más de 15 dígitos en el indicativo+número (E.164).</summary>
    public const int DigitosMaximos = 15;

    /// <summary>
    /// Deja un teléfono en la forma que espera WhatsApp: solo dígitos, sin «+», con indicativo.
    /// </summary>
    /// <param name="telefono">Como lo capturó el cliente en su ficha.</param>
    /// <param name="ladaPais">Lada de México para un teléfono sin indicativo.</param>
    /// <returns>
    /// El número (p. ej. «524611234567») o <c>null</c> si no es marcable: sin dígitos, o con una cantidad de
    /// dígitos que no es la de un teléfono. <b>Nunca se adivina</b>: si el número es dudoso, la vía correcta es
    /// decirlo y no mandar el PDF a otra persona.
    /// </returns>
    public static string? NormalizarNumero(string? telefono, string? ladaPais = LadaPaisDefault)
    {
        if (string.IsNullOrWhiteSpace(telefono))
            return null;

        // Only digits survive, so "+52 (461) 123-4567" becomes "524611234567"; spaces, dashes,
        // parentheses and the plus sign are dropped.
        var digitos = new string(telefono.Where(char.IsDigit).ToArray());
        if (digitos.Length == 0)
            return null;

        // A blank lada falls back to "52"; otherwise it is trimmed but not validated as digits.
        var lada = string.IsNullOrWhiteSpace(ladaPais) ? LadaPaisDefault : ladaPais.Trim();

        // Exactly ten digits is treated as a national number and gets the lada prepended, e.g.
        // "4611234567" with "52" gives "524611234567".
        if (digitos.Length == DigitosMinimos)
            return lada + digitos;

        // Once dígitos que empiezan con 1: se quita el 1 y se antepone la lada.
        if (digitos.Length == 11 && digitos[0] == '1')
            return lada + digitos[1..];

        // Twelve to fifteen digits are taken as already carrying an indicativo and returned
        // unchanged; the lada is not checked against them.
        if (digitos.Length >= 12 && digitos.Length <= DigitosMaximos)
            return digitos;

        // Fewer than ten digits, eleven not starting with 1, or more than fifteen all end here, so
        // a doubtful number yields null rather than a guess.
        return null;
    }

    /// <summary>
    /// Nombre con el que viaja el PDF, para que el WhatsApp del cliente no reciba un «documento (2).pdf» sin
    /// sentido: tipo y folio.
    /// </summary>
    public static string NombreArchivo(string? tipo, string? folio)
    {
        var tipoSeguro = Limpiar(tipo);
        if (tipoSeguro.Length == 0)
            tipoSeguro = "Documento";

        var folioSeguro = Limpiar(folio);

        // Without a folio the name is just the type, e.g. "Documento.pdf"; with one,
        // "Nota_A-15.pdf".
        return folioSeguro.Length == 0
            ? $"{tipoSeguro}.pdf"
            : $"{tipoSeguro}_{folioSeguro}.pdf";
    }

    /// <summary>Quita de un texto libre lo que no debe viajar en un nombre de archivo.</summary>
    private static string Limpiar(string? valor)
    {
        var limpio = (valor ?? string.Empty).Trim();
        if (limpio.Length == 0)
            return string.Empty;

        var sb = new StringBuilder(limpio.Length);
        foreach (var c in limpio)
        {
            if (char.IsLetterOrDigit(c) || c is '-' or '_')
                sb.Append(c);
            else if (c == ' ')
                sb.Append('_');
        }

        // Trimming underscores removes those produced by leading or trailing spaces, so "  Nota  "
        // stays "Nota"; an input of only symbols becomes empty and the caller substitutes a
        // default.
        return sb.ToString().Trim('_');
    }

    /// <summary>
    /// El texto que acompaña al PDF. <b>Se escribe desde esta función en las dos vías</b>, que es por lo que el
    /// operador no ve nunca dos mensajes distintos.
    /// </summary>
    public static string Mensaje(DatosWhatsApp datos)
    {
        var tipo = string.IsNullOrWhiteSpace(datos.Tipo) ? "documento" : datos.Tipo!.Trim();
        var folio = (datos.Folio ?? string.Empty).Trim();
        var negocio = (datos.Negocio ?? string.Empty).Trim();
        var vigencia = (datos.Vigencia ?? string.Empty).Trim();

        var sb = new StringBuilder();
        sb.Append("Le enviamos su ");
        sb.Append(tipo.ToLowerInvariant());
        if (folio.Length > 0)
            sb.Append(' ').Append(folio);
        if (negocio.Length > 0)
            sb.Append(" de ").Append(negocio);
        sb.Append('.');
        sb.Append(Environment.NewLine);
        // Invariant culture keeps the amount as "1,234.50" regardless of the machine's regional
        // settings.
        sb.Append("Total: $").Append(datos.Total.ToString("N2", System.Globalization.CultureInfo.InvariantCulture));
        if (vigencia.Length > 0)
        {
            sb.Append(Environment.NewLine);
            sb.Append("Vigencia: ").Append(vigencia);
        }
        sb.Append(Environment.NewLine);
        sb.Append("Quedamos a sus órdenes.");

        return sb.ToString();
    }

    /// <summary>
    /// El plan para mandarle el documento a un número: <b>automático</b> si la caja tiene WhatsApp Cloud
    /// configurado, o abriendo el chat dejando el PDF listo para adjuntar.
    /// </summary>
    public static PlanWhatsApp Planear(string? telefono, bool cloudConfigurado, DatosWhatsApp datos, string? ladaPais = LadaPaisDefault)
    {
        // Message and file name are computed before any early return so every plan, even
        // NoSePuede, carries them.
        var numero = NormalizarNumero(telefono, ladaPais);
        var nombreArchivo = NombreArchivo(datos.Tipo, datos.Folio);
        var mensaje = Mensaje(datos);

        // The blank-phone check comes before the null-number check so the operator gets "no phone
        // captured" instead of "invalid number".
        if (string.IsNullOrWhiteSpace(telefono))
        {
            return new PlanWhatsApp(
                ViaWhatsApp.NoSePuede,
                Numero: string.Empty,
                Mensaje: mensaje,
                NombreArchivo: nombreArchivo,
                Motivo: "El cliente no tiene teléfono capturado. Captúrelo en su ficha (Clientes → Teléfono o "
                        + "Celular) y vuelva a intentarlo.");
        }

        if (numero is null)
        {
            return new PlanWhatsApp(
                ViaWhatsApp.NoSePuede,
                Numero: string.Empty,
                Mensaje: mensaje,
                NombreArchivo: nombreArchivo,
                Motivo: $"El teléfono capturado («{telefono.Trim()}») no es un número de WhatsApp válido: "
                        + $"se esperan entre {DigitosMinimos} y {DigitosMaximos} dígitos. "
                        + "Corríjalo en la ficha del cliente — mandarlo así lo entregaría a otra persona.");
        }

        if (!cloudConfigurado)
        {
            return new PlanWhatsApp(
                ViaWhatsApp.AbrirChat,
                Numero: numero,
                Mensaje: mensaje,
                NombreArchivo: nombreArchivo,
                Motivo: "Esta caja no tiene WhatsApp Cloud configurado, así que el PDF no se puede adjuntar "
                        + "solo: se abre el chat con el mensaje y el archivo queda listo para adjuntarlo.");
        }

        // Automatico is only reached with a normalized number and Cloud configured; Motivo is
        // empty because there is nothing to explain.
        return new PlanWhatsApp(ViaWhatsApp.Automatico, numero, mensaje, nombreArchivo, Motivo: string.Empty);
    }

    /// <summary>
    /// Qué le respondió la API cuando rechazó un envío, en una frase que sirve al operador.
    /// </summary>
    public static string ExplicarRechazo(string? errorApi)
    {
        var texto = (errorApi ?? string.Empty).Trim();
        // Matching is done on a lowercased copy while the original text is kept for the fallback
        // message.
        var bajo = texto.ToLowerInvariant();

        // 131047 RE-ENGAGEMENT HSM REQUIRED — la ventana de 24 h.
        if (bajo.Contains("131047")
            || bajo.Contains("re-engagement")
            || bajo.Contains("24 hour")
            || bajo.Contains("24-hour")
            || (bajo.Contains("outside") && bajo.Contains("window")))
        {
            return "WhatsApp no entrega el documento porque el cliente no ha escrito en las últimas 24 horas: "
                   + "fuera de esa ventana Meta solo permite plantillas aprobadas. Pídale que le escriba "
                   + "cualquier mensaje, o mándeselo abriendo el chat y adjuntando el PDF.";
        }

        // Credenciales / permiso.
        if (bajo.Contains("access token") || bajo.Contains("oauth") || bajo.Contains("190"))
            return "WhatsApp rechazó las credenciales de la caja. Revise el token en Configuración → WhatsApp Cloud.";

        if (bajo.Contains("not a whatsapp user") || bajo.Contains("131026"))
            return "Ese número no tiene WhatsApp. Verifíquelo en la ficha del cliente.";

        // Unrecognized errors are shown verbatim so the operator still sees what the API said.
        return texto.Length > 0
            ? $"WhatsApp no aceptó el envío: {texto}"
            : "WhatsApp no aceptó el envío y no dijo por qué.";
    }
}

/// <summary>
/// Un plan del envío por WhatsApp. <b>Puro</b>: quién lo pide (la UI) es quien lo ejecuta, de forma que
/// <see cref="EnvioWhatsApp.Planear"/> se puede probar sin abrir nada.
/// </summary>
public sealed record PlanWhatsApp(
    ViaWhatsApp Via,
    string? Numero,
    string Mensaje,
    string? NombreArchivo,
    string Motivo)
{
    /// <summary>Si hay una vía por la que se puede mandar.</summary>
    public bool SePuede => Via != ViaWhatsApp.NoSePuede;
}
