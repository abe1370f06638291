// Anthropic.SDK: stand-in for the Anthropic.SDK package, which no registry here serves. Only the members the project calls.
namespace Anthropic.SDK;

/// <summary>La clave de la API con la que se firma cada petición.</summary>
public class APIAuthentication
{
    public APIAuthentication(string apiKey) => ApiKey = apiKey;

    /// <summary>Se manda en la cabecera <c>x-api-key</c>.</summary>
    public string ApiKey { get; }
}
