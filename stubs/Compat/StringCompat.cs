// Compat: stands in for the .NET Core string members that net48 lacks: Replace with a StringComparison
// and string.Create with a format provider. Only the overloads the project calls.
using System.Text;

namespace System;

/// <summary>Miembros de <see cref="string"/> de .NET Core que .NET Framework no trae.</summary>
public static class StringCompat
{
    extension(string s)
    {
        /// <summary>Reemplaza cada aparición de <paramref name="oldValue"/> comparando como se indique.</summary>
        public string Replace(string oldValue, string newValue, StringComparison comparisonType)
        {
            if (oldValue is { Length: 0 })
                throw new ArgumentException("La cadena a reemplazar no puede ser vacía.", nameof(oldValue));

            var sb = new StringBuilder();
            int desde = 0, i;
            while ((i = s.IndexOf(oldValue, desde, comparisonType)) >= 0)
            {
                sb.Append(s, desde, i - desde).Append(newValue);
                desde = i + oldValue.Length;
            }
            return desde == 0 ? s : sb.Append(s, desde, s.Length - desde).ToString();
        }
    }

    extension(string)
    {
        /// <summary>El texto interpolado, formado con la cultura o el formato que se indique.</summary>
        public static string Create(IFormatProvider provider, FormattableString text) => text.ToString(provider);
    }
}
