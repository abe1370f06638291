/*
 * Derives and checks password hashes with PBKDF2 over SHA-256 at 100,000 iterations. HashPassword
 * pairs a fresh random 16-byte salt with a 32-byte key. Verify re-derives the key from the stored
 * salt, so both methods must keep the same sizes, count and algorithm.
 */
using System;
using System.Security.Cryptography;

namespace IxriZo.Security;

/// <summary>
/// Hashing de contraseñas (PBKDF2-SHA256).
/// </summary>
internal static class PasswordHasher
{
    private const int SaltSize = 16;
    private const int KeySize = 32;
    private const int Iterations = 100_000;

    public static (byte[] Hash, byte[] Salt) HashPassword(string password)
    {
        if (password == null) throw new ArgumentNullException(nameof(password));

        var salt = RandomNumberGenerator.GetBytes(SaltSize);
        using var derive = new Rfc2898DeriveBytes(
            password,
            salt,
            Iterations,
            HashAlgorithmName.SHA256);

        var hash = derive.GetBytes(KeySize);
        return (hash, salt);
    }

    public static bool Verify(string password, byte[] hash, byte[] salt)
    {
        if (password == null) throw new ArgumentNullException(nameof(password));
        // A missing stored hash or salt counts as a failed match rather than an error.
        if (hash == null || salt == null) return false;

        using var derive = new Rfc2898DeriveBytes(
            password,
            salt,
            Iterations,
            HashAlgorithmName.SHA256);

        var candidate = derive.GetBytes(KeySize);
        // A stored hash of any other length simply gives false.
        return CryptographicOperations.FixedTimeEquals(candidate, hash);
    }
}
