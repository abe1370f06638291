// Compat: stands in for the .NET 6+ static HMACSHA256.HashData, which net48 lacks. In namespace System,
// not the type's own, because callers also name the type in full without importing its namespace.
using System.Security.Cryptography;

namespace System;

/// <summary><c>HMACSHA256.HashData</c> de .NET 6.</summary>
public static class HmacSha256Compat
{
    extension(HMACSHA256)
    {
        /// <summary>El HMAC-SHA256 de <paramref name="source"/> con la llave <paramref name="key"/>.</summary>
        public static byte[] HashData(ReadOnlySpan<byte> key, ReadOnlySpan<byte> source)
        {
            using var hmac = new HMACSHA256(key.ToArray());
            return hmac.ComputeHash(source.ToArray());
        }
    }
}
