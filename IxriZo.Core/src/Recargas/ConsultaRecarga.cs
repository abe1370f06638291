namespace IxriZo.Core.Recargas;

/// <summary>Reglas de comunicación con el proveedor que se pueden probar sin conectarse a Red632.</summary>
public static class ConsultaRecarga
{
    /// <summary>
    /// Código con el que la consulta indica que todavía no hay registro de la operación.
    /// </summary>
    public const string CodigoSinRegistro = "32";

    /// <summary>
    /// The code is trimmed and compared exactly, so " 32" matches and a null code never does.
    /// </summary>
    public static bool SinRegistroTodavia(string? responseCode) =>
        string.Equals((responseCode ?? string.Empty).Trim(), CodigoSinRegistro, StringComparison.Ordinal);

    /// <summary>
    /// El código puede llegar en <c>responseCode</c> o en <c>resultCode</c>. Si el primero viene
    /// con valor, se usa junto con <c>h2h</c>, o con <c>resultCode</c> cuando <c>h2h</c> llega
    /// vacío; si llega vacío, se devuelven <c>resultCode</c> y <c>h2h</c> tal como llegaron.
    /// </summary>
    public static (string ResponseCode, string H2hCode) Codigos(
        string? responseCode, string? resultCode, string? h2h)
    {
        var response = Valor(responseCode);
        var result = Valor(resultCode);
        var doble = Valor(h2h);
        // When responseCode is empty, h2h is returned as it came even if it is empty too;
        // resultCode replaces h2h only when responseCode has a value.
        return response.Length == 0
            ? (result, doble)
            : (response, doble.Length == 0 ? result : doble);
    }

    public static string Valor(string? texto)
    {
        var valor = (texto ?? string.Empty).Trim();
        // The text "null", in any letter case, is treated as empty, the same as a missing value.
        return string.Equals(valor, "null", StringComparison.OrdinalIgnoreCase) ? string.Empty : valor;
    }
}
