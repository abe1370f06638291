using System.Globalization;

namespace IxriZo.Core.Asistente;

/// <summary>
/// Formato de apoyo para el texto del asistente.
/// </summary>
public static class TextoAsistente
{
    /// <summary>
    /// Importe al estilo de la aplicación: <c>$2,499.99</c>.
    /// </summary>
    public static string Dinero(decimal importe)
    {
        // Round half away from zero before the sign test, so 2.005 shows as $2.01 and -0.004
        // rounds to zero and prints as "$0.00" with no minus.
        decimal n = decimal.Round(importe, 2, MidpointRounding.AwayFromZero);
        // Invariant culture always gives comma thousands and a dot decimal, whatever the device
        // locale. Formatting the absolute value lets the minus go before the dollar sign: -1234.5
        // becomes "-$1,234.50".
        string abs = decimal.Abs(n).ToString("N2", CultureInfo.InvariantCulture);
        return n < 0 ? "-$" + abs : "$" + abs;
    }

    /// <summary>
    /// Cantidad con su sustantivo: en singular para uno y en plural, con separador de miles, para el resto.
    /// </summary>
    public static string Cuenta(int n, string singular, string plural) =>
        n == 1 ? "1 " + singular : n.ToString("N0", CultureInfo.InvariantCulture) + " " + plural;
}
