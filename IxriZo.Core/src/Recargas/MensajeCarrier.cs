using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using IxriZo.Core.Impresion;

namespace IxriZo.Core.Recargas;

/// <summary>
/// Lo que el proveedor le regresa al cliente en el ticket: avisos de pago, instrucciones y promociones.
/// El aviso se imprime aparte de la referencia y sin repetirla.
///
/// <para>
/// Aqu&iacute; vive solo la regla pura.
/// </para>
/// </summary>
public static class MensajeCarrier
{
    /// <summary>Ancho por omisi&oacute;n del ticket en caracteres.</summary>
    public const int AnchoPorOmision = 32;

    /// <summary>Renglones que se muestran por aviso.</summary>
    public const int RenglonesPorOmision = 3;

    /// <summary>
    /// El aviso listo para imprimir: a lo m&aacute;s <paramref name="maxRenglones"/> renglones de
    /// <paramref name="ancho"/> caracteres. Lista vac&iacute;a cuando no hay nada que decir.
    /// </summary>
    public static IReadOnlyList<string> ParaTicket(string? responseMessage, string? referencia,
        int maxRenglones = RenglonesPorOmision, int ancho = AnchoPorOmision)
    {
        // Zero or negative lines returns nothing; widths below 8 are raised to 8 so the trimming
        // near the ellipsis always has room.
        if (maxRenglones <= 0)
            return Array.Empty<string>();
        ancho = Math.Max(8, ancho);

        string textoPlano = CodigoRecarga.Desescapar(responseMessage);
        if (textoPlano.Trim().Length == 0)
            return Array.Empty<string>();

        IEnumerable<string> renglones;
        string instruccionesCodigo = string.Empty;
        // The marker is looked for in the unescaped text, but the receipt is parsed from the raw
        // response.
        if (textoPlano.Contains("receipt_", StringComparison.OrdinalIgnoreCase))
        {
            var recibo = CodigoRecarga.LeerRecibo(responseMessage);
            instruccionesCodigo = recibo.Codigo;
            renglones = recibo.Instrucciones.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
        }
        else
        {
            // Las respuestas sin recibo pueden traer marcado: BR y P se vuelven saltos de renglon.
            renglones = Regex.Split(
                    Regex.Replace(textoPlano, @"<br\s*/?>|</p>", "\n", RegexOptions.IgnoreCase, _limite),
                    @"\r?\n", RegexOptions.None, _limite)
                .Select(CodigoRecarga.Texto);
        }

        // Lo que ya aparece en la referencia o en el propio c&oacute;digo no se vuelve a pintar.
        string refN = Normalizar(referencia);
        string codN = Normalizar(instruccionesCodigo);
        var candidatas = renglones
            .Select(r => Regex.Replace(r ?? string.Empty, @"\s+", " ", RegexOptions.None, _limite).Trim())
            // Se quedan solo los renglones con texto. Un renglon que termina con dos puntos es un
            // encabezado cuyo dato ya va en el c&oacute;digo, y se omite.
            .Where(r => r.Length > 0 && !Regex.IsMatch(r, @":\s*$", RegexOptions.None, _limite))
            .Where(r => refN.Length < 4 || !Normalizar(r).Contains(refN, StringComparison.Ordinal))
            .Where(r => codN.Length < 4 || !Normalizar(r).Contains(codN, StringComparison.Ordinal))
            .ToList();
        if (candidatas.Count == 0)
            return Array.Empty<string>();

        // Los renglones se juntan en un solo texto; se agrega un punto cuando el anterior no cerr&oacute;
        // con puntuaci&oacute;n y el siguiente no sigue en min&uacute;scula.
        var unido = new StringBuilder();
        foreach (var renglon in candidatas)
        {
            if (unido.Length == 0)
            {
                unido.Append(renglon);
                continue;
            }
            // For example, "Pague en tienda" followed by "Vigencia 3 dias" becomes "Pague en
            // tienda. Vigencia 3 dias"; a following line that starts in lowercase is joined with
            // just a space.
            if (!char.IsLower(renglon[0]) && ".!?:;,".IndexOf(unido[unido.Length - 1]) < 0)
                unido.Append('.');
            unido.Append(' ').Append(renglon);
        }
        var envueltos = TicketTexto.Envolver(unido.ToString(), ancho).Where(r => r.Length > 0).ToList();
        if (envueltos.Count <= maxRenglones)
            return envueltos;

        // El &uacute;ltimo renglon se recorta para que quepan los puntos suspensivos: el aviso queda a
        // medias y as&iacute; se nota.
        var mostrados = envueltos.Take(maxRenglones).ToList();
        string ultimo = mostrados[^1].TrimEnd();
        // When the last line fills the width, one character is cut so that it plus the ellipsis
        // still fit in ancho.
        mostrados[^1] = (ultimo.Length + 1 <= ancho ? ultimo : ultimo.Substring(0, ancho - 1).TrimEnd()) + "…";
        return mostrados;
    }

    /// <summary>
    /// <paramref name="mensajes"/> (folio del proveedor, renglones) en el formato del ticket.
    /// Vac&iacute;o cuando no hay nada que decir.
    /// </summary>
    /// <remarks>
    /// Con un solo aviso se imprimen solo sus renglones; con varios, cada uno va encabezado por su folio.
    /// </remarks>
    public static string Bloque(IEnumerable<(int Folio, IReadOnlyList<string> Renglones)> mensajes)
    {
        var grupos = (mensajes ?? Array.Empty<(int, IReadOnlyList<string>)>())
            .Where(m => m.Renglones is { Count: > 0 })
            .ToList();
        if (grupos.Count == 0)
            return string.Empty;

        // A single notice is printed with no folio header.
        if (grupos.Count == 1)
            return string.Join(Environment.NewLine, grupos[0].Renglones);

        var texto = new StringBuilder();
        foreach (var (folio, renglones) in grupos)
        {
            if (texto.Length > 0)
                texto.AppendLine();
            texto.AppendLine($"Folio del proveedor {folio}:");
            foreach (var renglon in renglones)
                texto.AppendLine(renglon);
        }
        // TrimEnd removes the final line break left by AppendLine.
        return texto.ToString().TrimEnd();
    }

    private static string Normalizar(string? s)
    {
        // Only letters and digits are kept, upper-cased, so "55 1234-5678" and "5512345678"
        // compare as equal.
        return new string((s ?? string.Empty).Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());
    }

    // Un patr&oacute;n patol&oacute;gico no debe colgar el proceso.
    private static readonly TimeSpan _limite = TimeSpan.FromSeconds(2);
}
