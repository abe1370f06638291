// Compat: stands in for the .NET 5+ IPAddress.IsIPv6UniqueLocal, which net48 lacks.
using System.Net.Sockets;

namespace System.Net;

/// <summary><c>IPAddress.IsIPv6UniqueLocal</c> de .NET 5.</summary>
public static class IPAddressCompat
{
    extension(IPAddress ip)
    {
        /// <summary>Si es una dirección IPv6 local única (fc00::/7).</summary>
        public bool IsIPv6UniqueLocal =>
            ip.AddressFamily == AddressFamily.InterNetworkV6 && (ip.GetAddressBytes()[0] & 0xFE) == 0xFC;
    }
}
