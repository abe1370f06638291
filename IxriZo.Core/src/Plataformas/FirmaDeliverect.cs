namespace IxriZo.Core.Plataformas;

/// <summary>
/// Firma HMAC-SHA256 que Deliverect adjunta a cada envío,
/// en el encabezado <c>x-server-authorization-hmac-sha256</c>, con el secreto de canal.
/// </summary>
public static class FirmaDeliverect
{
    public const string Encabezado = "x-server-authorization-hmac-sha256";

    /// <summary>Firma el cuerpo en hexadecimal: minúsculas, sin prefijo.</summary>
    public static string Calcular(System.ReadOnlySpan<byte> cuerpo, string secreto)
    {
        if (string.IsNullOrEmpty(secreto))
            throw new System.ArgumentException("Sin secreto no hay firma.", nameof(secreto));

        var clave = System.Text.Encoding.UTF8.GetBytes(secreto);
        var hash = System.Security.Cryptography.HMACSHA256.HashData(clave, cuerpo);
        return System.Convert.ToHexString(hash).ToLowerInvariant();
    }

    /// <summary>Si el envío se le adjudica al canal del secreto: sí, también si portó la firma en mayúsculas.</summary>
    public static bool Verificar(System.ReadOnlySpan<byte> cuerpo, string secreto, string? firma)
    {
        if (string.IsNullOrEmpty(secreto) || string.IsNullOrWhiteSpace(firma))
            return false;

        var recibida = firma.Trim();
        if (recibida.Length != 64)
            return false;

        byte[] bytesRecibidos;
        try
        {
            bytesRecibidos = System.Convert.FromHexString(recibida);
        }
        catch (System.FormatException)
        {
            return false;
        }

        var clave = System.Text.Encoding.UTF8.GetBytes(secreto);
        var calculada = System.Security.Cryptography.HMACSHA256.HashData(clave, cuerpo);

        // A tiempo constante: la firma se compara con un secreto ajeno y un tiempo de
        // respuesta distinto sería un oráculo para adivinarla.
        return System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(bytesRecibidos, calculada);
    }
}
