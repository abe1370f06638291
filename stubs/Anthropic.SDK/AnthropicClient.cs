// Anthropic.SDK: stand-in for the Anthropic.SDK package, which no registry here serves. Only the members the project calls.
using System.Net.Http;
using Anthropic.SDK.Messaging;

namespace Anthropic.SDK;

/// <summary>Cliente de la API de Anthropic sobre el <see cref="HttpClient"/> del llamador.</summary>
public class AnthropicClient : IDisposable
{
    public AnthropicClient(APIAuthentication apiKeys, HttpClient httpClient)
    {
        Auth = apiKeys;
        HttpClient = httpClient;
        Messages = new MessagesEndpoint(this);
    }

    internal APIAuthentication Auth { get; }
    internal HttpClient HttpClient { get; }

    /// <summary>El punto de la API de mensajes (<c>/v1/messages</c>).</summary>
    public MessagesEndpoint Messages { get; }

    /// <summary>El HttpClient es del llamador: él lo cierra.</summary>
    public void Dispose() { }
}
