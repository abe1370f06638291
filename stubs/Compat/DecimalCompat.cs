// Compat: stands in for the .NET 7+ static decimal.Abs (generic math), which net48 lacks.
namespace System;

/// <summary><c>decimal.Abs</c> de .NET 7.</summary>
public static class DecimalCompat
{
    extension(decimal)
    {
        /// <summary>El valor absoluto.</summary>
        public static decimal Abs(decimal value) => Math.Abs(value);
    }
}
