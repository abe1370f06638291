// Compat: stands in for the .NET 6+ TimeZoneInfo.TryConvertIanaIdToWindowsId / TryConvertWindowsIdToIanaId,
// which net48 lacks (.NET takes them from ICU's copy of CLDR's windowsZones). Here a small table of the
// same CLDR mappings: the Mexican zones and Cuba's, which the program offers; each Windows id gives its
// first IANA id, as .NET does when no region is named.
namespace System;

/// <summary>Conversión entre identificadores de zona de Windows y de IANA, como en .NET 6.</summary>
public static class TimeZoneInfoCompat
{
    private static readonly (string Windows, string[] Iana)[] Tabla =
    [
        ("Central Standard Time (Mexico)", ["America/Mexico_City", "America/Bahia_Banderas", "America/Merida", "America/Monterrey", "America/Chihuahua"]),
        ("Eastern Standard Time (Mexico)", ["America/Cancun"]),
        ("Mountain Standard Time (Mexico)", ["America/Mazatlan"]),
        ("US Mountain Standard Time", ["America/Phoenix", "America/Hermosillo"]),
        ("Pacific Standard Time (Mexico)", ["America/Tijuana", "America/Santa_Isabel"]),
        ("Central Standard Time", ["America/Chicago", "America/Matamoros", "America/Ojinaga"]),
        ("Mountain Standard Time", ["America/Denver", "America/Ciudad_Juarez"]),
        ("Cuba Standard Time", ["America/Havana"]),
    ];

    extension(TimeZoneInfo)
    {
        /// <summary>El identificador de Windows de una zona IANA; <c>false</c> si la tabla no la tiene.</summary>
        public static bool TryConvertIanaIdToWindowsId(string ianaId, out string windowsId)
        {
            foreach (var (windows, iana) in Tabla)
                if (iana.Any(i => string.Equals(i, ianaId, StringComparison.OrdinalIgnoreCase)))
                {
                    windowsId = windows;
                    return true;
                }
            windowsId = null;
            return false;
        }

        /// <summary>El identificador IANA de una zona de Windows; <c>false</c> si la tabla no la tiene.</summary>
        public static bool TryConvertWindowsIdToIanaId(string windowsId, out string ianaId)
        {
            foreach (var (windows, iana) in Tabla)
                if (string.Equals(windows, windowsId, StringComparison.OrdinalIgnoreCase))
                {
                    ianaId = iana[0];
                    return true;
                }
            ianaId = null;
            return false;
        }
    }
}
