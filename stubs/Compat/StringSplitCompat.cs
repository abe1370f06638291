// Compat: stands in for the .NET 5+ StringSplitOptions.TrimEntries, which net48 lacks. An enum takes no
// new member, and net48's String.Split throws on an option value it doesn't know; so TrimEntries is a
// value of its own type, which `|` joins to the net48 options, and only the Split overloads here take it:
// they split, trim each piece and then drop the empty ones if asked, as .NET 5 does.
namespace System;

/// <summary><c>StringSplitOptions.TrimEntries</c> y las divisiones que lo entienden.</summary>
public static class StringSplitCompat
{
    /// <summary>Opciones de división que incluyen recortar cada pedazo.</summary>
    public readonly struct ConRecorte
    {
        private ConRecorte(StringSplitOptions opciones) => Opciones = opciones;

        /// <summary>Las opciones que .NET Framework sí conoce.</summary>
        public StringSplitOptions Opciones { get; }

        public static ConRecorte operator |(StringSplitOptions a, ConRecorte b) => new(a | b.Opciones);
    }

    extension(StringSplitOptions)
    {
        /// <summary>Recorta los espacios de cada pedazo.</summary>
        public static ConRecorte TrimEntries => default;
    }

    extension(string s)
    {
        public string[] Split(char separator, ConRecorte options) => s.Split([separator], options);

        public string[] Split(char[] separator, ConRecorte options)
        {
            var partes = s.Split(separator).Select(p => p.Trim());
            return (options.Opciones & StringSplitOptions.RemoveEmptyEntries) != 0
                ? partes.Where(p => p.Length > 0).ToArray()
                : partes.ToArray();
        }
    }
}
