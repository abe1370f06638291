using System.Net;
using System.Text.RegularExpressions;

namespace IxriZo.Core.Recargas;

/// <summary>
/// El código para el cliente (PIN de una tarjeta o de un producto digital) que viene en la
/// respuesta del proveedor, escapado dentro de los campos <c>receipt_</c>.
/// </summary>
public static class CodigoRecarga
{
    /// <summary>
    /// La respuesta sin escapes de HTML/XML. El proveedor llega a escaparla dos o tres veces
    /// (<c>&amp;amp;gt;</c>), así que se deshace hasta que ya no cambia.
    /// </summary>
    public static string Desescapar(string? texto)
    {
        var r = texto ?? string.Empty;
        for (var i = 0; i < 4; i++)
        {
            var d = WebUtility.HtmlDecode(r);
            if (d == r) break;
            r = d;
        }
        return r;
    }

    /// <summary>Texto sin etiquetas y con los espacios juntos en uno.</summary>
    public static string Texto(string? s) =>
        Regex.Replace(Regex.Replace(s ?? string.Empty, "<[^>]*>", " ", RegexOptions.None, Limite),
            @"\s+", " ", RegexOptions.None, Limite).Trim();

    /// <summary>
    /// El recibo de la respuesta: <c>receipt_pin</c> es el código y los demás campos
    /// <c>receipt_</c>, en su orden, las instrucciones.
    /// </summary>
    public static ReciboRecarga LeerRecibo(string? respuesta)
    {
        var texto = Desescapar(respuesta);
        string codigo = string.Empty;
        var instrucciones = new List<string>();
        foreach (Match m in Regex.Matches(texto, @"<\s*(receipt_\w+)[^>]*>(.*?)<\s*/\s*\1\s*>",
                     RegexOptions.IgnoreCase | RegexOptions.Singleline, Limite))
        {
            if (m.Groups[1].Value.Equals("receipt_pin", StringComparison.OrdinalIgnoreCase))
            {
                if (codigo.Length == 0) codigo = Texto(m.Groups[2].Value);
                continue;
            }
            // BR y P son saltos de renglón dentro de las instrucciones.
            foreach (var renglon in Regex.Split(Regex.Replace(m.Groups[2].Value, @"<br\s*/?>|</p>", "\n",
                         RegexOptions.IgnoreCase, Limite), @"\r?\n", RegexOptions.None, Limite))
            {
                var t = Texto(renglon);
                if (t.Length > 0) instrucciones.Add(t);
            }
        }
        return new ReciboRecarga(codigo, string.Join("\n", instrucciones));
    }

    /// <summary>
    /// Un código se entrega al cliente si trae algo y no es la misma referencia (el número de
    /// teléfono o de cuenta) que se tecleó.
    /// </summary>
    public static bool EsCodigoParaCliente(string? codigo, string? referencia)
    {
        var c = Normalizar(codigo);
        return c.Length > 0 && c != Normalizar(referencia);
    }

    /// <summary>El código con sus instrucciones, para mostrarlo en pantalla.</summary>
    public static string TextoPantalla(string? codigo, string? instrucciones)
    {
        var t = "Código para el cliente: " + (codigo ?? string.Empty).Trim();
        var i = (instrucciones ?? string.Empty).Trim();
        return i.Length == 0 ? t : t + Environment.NewLine + i.Replace("\n", Environment.NewLine);
    }

    /// <summary>La pregunta antes de reimprimir <paramref name="cuantos"/> código(s).</summary>
    public static string PreguntaReimpresion(int cuantos) => cuantos == 1
        ? "¿Reimprimir el código de la tarjeta? Quien lo vea puede usarlo."
        : $"¿Reimprimir los {cuantos} códigos de las tarjetas? Quien los vea puede usarlos.";

    /// <summary>
    /// Los códigos para el ticket: por cada uno el producto, el código, sus instrucciones y el folio
    /// del proveedor, separados por una línea en blanco; vacío si no hay ninguno.
    /// </summary>
    public static string TextoTicket(IEnumerable<CodigoParaTicket> codigos)
    {
        var bloques = new List<string>();
        foreach (var c in codigos)
        {
            var renglones = new List<string>();
            if (!string.IsNullOrWhiteSpace(c.Producto)) renglones.Add(c.Producto.Trim());
            renglones.Add("Código: " + (c.Codigo ?? string.Empty).Trim());
            renglones.AddRange((c.Instrucciones ?? string.Empty).Replace("\r\n", "\n").Split('\n')
                .Select(x => x.Trim()).Where(x => x.Length > 0));
            if (!string.IsNullOrWhiteSpace(c.Folio)) renglones.Add("Folio: " + c.Folio.Trim());
            bloques.Add(string.Join(Environment.NewLine, renglones));
        }
        return string.Join(Environment.NewLine + Environment.NewLine, bloques);
    }

    private static string Normalizar(string? s) =>
        new((s ?? string.Empty).Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());

    /// <summary>Un patrón patológico no debe colgar la caja.</summary>
    private static readonly TimeSpan Limite = TimeSpan.FromSeconds(2);
}
