// Compat: stand-in for the .NET Core System.Net.Http.SocketsHttpHandler, which net48 lacks; the framework's
// HttpClientHandler sends the requests.
using System.Net;

namespace System.Net.Http;

/// <summary>Manejador HTTP con vida máxima de las conexiones reutilizadas.</summary>
public class SocketsHttpHandler : HttpClientHandler
{
    /// <summary>Cuánto vive una conexión reutilizada antes de abrirse de nuevo (para ver cambios de DNS).</summary>
    public TimeSpan PooledConnectionLifetime
    {
        get => TimeSpan.FromMilliseconds(ServicePointManager.DnsRefreshTimeout);
        set => ServicePointManager.DnsRefreshTimeout = (int)value.TotalMilliseconds;
    }
}
