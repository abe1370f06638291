using System;
using System.Text.RegularExpressions;

namespace IxriZo.Core.Recargas;

/// <summary>Resultado de la prueba de conexión con EMIDA, ya listo para mostrarse.</summary>
/// <param name="Correcta">True cuando la conexión y las credenciales quedaron comprobadas; el color del mensaje se decide con esto.</param>
/// <param name="Renglon">Renglón para el usuario, sin saltos de línea: si puede caber en uno de MessageBox, por ahí se va.</param>
/// <param name="Detalle">Más información, o vacío cuando con el renglón alcanzó. Un texto largo en un MessageBox estira la ventana.</param>
public readonly record struct ResultadoPruebaConexion(bool Correcta, string Renglon, string Detalle);

/// <summary>
/// Clasifica la respuesta de la prueba de conexión y de la consulta de saldo con el proveedor.
/// Sin Avalon, para poder probarla.
///
/// La prueba de conexión por sí sola no dice que las credenciales estén bien: lo que lo comprueba es la
/// consulta de saldo. Si el saldo se lee, la conexión queda confirmada de verdad.
/// </summary>
public static class PruebaConexionEmida
{
    /// <summary>
    /// The lazy group takes the first return element only; Singleline lets its content span lines,
    /// and IgnoreCase accepts RETURN or Return.
    /// </summary>
    private static readonly Regex Retorno = new(
        @"<return\b[^>]*>(.*?)</return>",
        RegexOptions.Singleline | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// ¿La respuesta dice OK? Cuando trae XML se mira solo el contenido del <c>&lt;return&gt;</c>.
    /// `false` cuando no hay un `&lt;return&gt;` con OK.
    /// </summary>
    public static bool Contesto(string? respuesta)
    {
        string bloque = (respuesta ?? string.Empty).Trim();
        if (bloque.Length == 0) return false;

        // Plain text is compared whole; anything with a '<' is treated as XML, so a reply with
        // markup but no return element counts as not OK.
        if (bloque.Contains('<', StringComparison.Ordinal))
        {
            Match ret = Retorno.Match(bloque);
            if (!ret.Success) return false;
            // Whitespace around OK inside the element is ignored, so "<return> ok </return>"
            // passes.
            bloque = ret.Groups[1].Value.Trim();
        }

        return string.Equals(bloque, "OK", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Decide qué decirle al usuario: el mensaje principal en un renglón, y el detalle aparte, porque un texto
    /// largo dentro de un MessageBox lo estira a lo ancho y deja sin ver los botones Aceptar y Cancelar.
    /// </summary>
    /// <param name="conexionContesto">Si la prueba de conexión con el proveedor contestó.</param>
    public static ResultadoPruebaConexion Evaluar(
        bool conexionContesto,
        string fallaConexion,
        string? responseCode,
        string? h2hResultCode,
        string? mensajeProveedor,
        bool saldoLeido,
        decimal saldo,
        string moneda,
        string fallaSaldo)
    {
        string codigo = (responseCode ?? string.Empty).Trim();

        // A successful balance query outranks the connection test: it proves credentials, so the
        // result is correct even when the test failed.
        if (ResultadoRecarga.ConsultaAtendida(codigo))
        {
            // La consulta de saldo atendida es lo que prueba de verdad la conexión y las credenciales.
            string saldoTexto = saldoLeido
                ? "Saldo: " + CapturaRecarga.Pesos(saldo) + OtraMoneda(moneda)
                : "El proveedor no informó el saldo.";
            if (!conexionContesto)
            {
                // La consulta de saldo, que sí contestó, ya es la conexión que importa para operar.
                return new ResultadoPruebaConexion(
                    true,
                    "✓ Credenciales aceptadas. " + saldoTexto.TrimEnd('.') + ". La prueba de conexión del proveedor no contestó; no afecta la operación.",
                    string.Empty);
            }
            return new ResultadoPruebaConexion(
                true,
                "✓ Conexión correcta y credenciales aceptadas. " + saldoTexto,
                string.Empty);
        }

        // Any non-empty code that was not accepted means the provider answered and refused, so
        // credentials or account are at fault, not the network.
        if (codigo.Length > 0)
        {
            return new ResultadoPruebaConexion(
                false,
                "✗ Hay conexión con el proveedor, pero rechazó la consulta. Vea el detalle.",
                ErroresEmida.Motivo(codigo, h2hResultCode, mensajeProveedor));
        }

        // The balance failure is preferred as the cause because that call is the one that proves
        // credentials; the connection failure is only a fallback.
        string tecnica = string.IsNullOrWhiteSpace(fallaSaldo) ? fallaConexion : fallaSaldo;
        string causa = CausaTecnica(tecnica);
        if (conexionContesto)
        {
            return new ResultadoPruebaConexion(
                false,
                "✗ Hay conexión con el proveedor, pero la consulta de saldo no se completó.",
                "La prueba de conexión contestó, así que la dirección del servicio y el internet están bien. Intente de nuevo; si se repite, consulte al proveedor." + causa);
        }

        return new ResultadoPruebaConexion(
            false,
            "✗ No hay conexión con el servidor del proveedor.",
            "Revise la dirección del servicio (el campo «Endpoint») y el internet de esta computadora. Las credenciales no se pudieron comprobar: el servidor no contestó." + causa);
    }

    private static string OtraMoneda(string moneda)
    {
        string norma = (moneda ?? string.Empty).Trim().ToUpperInvariant();
        // Pesos need no suffix; any other currency is appended in capitals, e.g. " usd " shows as
        // "Saldo: ... USD".
        return norma.Length == 0 || norma == "MXN" || norma == "MXP"
            ? string.Empty
            : " " + norma;
    }

    /// <summary>La falla técnica, en una o dos líneas, para poder diagnosticar sin abrir el Log.txt.</summary>
    private static string CausaTecnica(string tecnica)
    {
        // Line breaks are collapsed into single spaces so a stack trace or multiline error stays
        // one line in the detail.
        string limpia = Regex.Replace((tecnica ?? string.Empty).Trim(), @"\s+", " ");
        if (limpia.Length == 0) return string.Empty;
        // Capped at 300 characters plus an ellipsis to keep the MessageBox from growing with a
        // long exception text.
        if (limpia.Length > 300) limpia = limpia[..300] + "…";
        string nl = Environment.NewLine;
        return nl + nl + "Causa técnica: " + limpia;
    }
}
