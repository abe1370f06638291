/*
 * Converts a decimal amount into Spanish words, followed by the currency name and the cents as
 * NN/100 M.N. Convertir checks the range, splits off the cents and capitalizes the result.
 * EnLetras builds the words recursively from the four lookup tables, working down from millions to
 * thousands, hundreds and tens.
 */
using System;

namespace IxriZo.Helpers;

/// <summary>
/// Convierte montos numéricos a representación escrita en español
/// para uso en documentos legales/fiscales mexicanos.
///
/// Ejemplos:
///   44.80   → "Cuarenta y cuatro pesos 80/100 M.N."
///   1234.50 → "Mil doscientos treinta y cuatro pesos 50/100 M.N."
///   100.00  → "Cien pesos 00/100 M.N."
/// </summary>
public static class NumerosALetras
{
    private static readonly string[] _unidades =
    [
        "", "un", "dos", "tres", "cuatro", "cinco", "seis", "siete", "ocho", "nueve",
        "diez", "once", "doce", "trece", "catorce", "quince", "dieciséis", "diecisiete", "dieciocho", "diecinueve"
    ];

    private static readonly string[] _veintis =
    [
        "", "veintiuno", "veintidós", "veintitrés", "veinticuatro", "veinticinco",
        "veintiséis", "veintisiete", "veintiocho", "veintinueve"
    ];

    private static readonly string[] _decenas =
    [
        "", "", "veinte", "treinta", "cuarenta", "cincuenta", "sesenta", "setenta", "ochenta", "noventa"
    ];

    private static readonly string[] _centenas =
    [
        "", "ciento", "doscientos", "trescientos", "cuatrocientos", "quinientos",
        "seiscientos", "setecientos", "ochocientos", "novecientos"
    ];

    /// <summary>
    /// Convierte un monto decimal a su representación escrita en español con centavos fraccionarios.
    /// </summary>
    public static string Convertir(decimal monto, string moneda = "pesos")
    {
        // Negative amounts and amounts of one billion or more are not spelled out; they come back
        // as the number with two decimals.
        if (monto < 0 || monto >= 1_000_000_000)
            return monto.ToString("N2");

        long parteEntera = (long)Math.Truncate(monto);
        // Cents are the fractional part times 100, rounded; for 1234.50 that is 50.
        int centavos = (int)Math.Round((monto - parteEntera) * 100);

        // Zero is handled here because EnLetras returns an empty string for 0, and the
        // capitalization below needs at least one character.
        string letras = parteEntera == 0 ? "cero" : EnLetras(parteEntera);
        // Capitalizar primera letra
        letras = char.ToUpper(letras[0]) + letras.Substring(1);

        return $"{letras} {moneda} {centavos:00}/100 M.N.";
    }

    private static string EnLetras(long n)
    {
        if (n == 0) return "";

        if (n < 20)
            return _unidades[n];

        if (n == 20) return "veinte";
        // From 21 to 29 the one-word table is used at index n-20, so 24 gives "veinticuatro".
        if (n < 30) return _veintis[n - 20];

        if (n < 100)
        {
            int d = (int)(n % 10);
            // For 45, d=5 and the result is "cuarenta y cinco".
            return d == 0 ? _decenas[n / 10] : $"{_decenas[n / 10]} y {_unidades[d]}";
        }

        if (n == 100) return "cien";
        if (n < 1000)
        {
            int c = (int)(n / 100);
            int r = (int)(n % 100);
            // "cien" is only exactly 100, so 150 gives "ciento cincuenta".
            return r == 0 ? _centenas[c] : $"{_centenas[c]} {EnLetras(r)}";
        }

        if (n < 1_000_000)
        {
            long miles = n / 1000;
            long resto = n % 1000;
            // A single thousand reads "mil", not "un mil"; 2000 gives "dos mil".
            string milStr = miles == 1 ? "mil" : $"{EnLetras(miles)} mil";
            return resto == 0 ? milStr : $"{milStr} {EnLetras(resto)}";
        }

        // Millones
        long mill = n / 1_000_000;
        long restoMill = n % 1_000_000;
        // For 2,500,000 the result is "dos millones" followed by "quinientos mil".
        string millonesStr = mill == 1 ? "un millón" : $"{EnLetras(mill)} millones";
        return restoMill == 0 ? millonesStr : $"{millonesStr} {EnLetras(restoMill)}";
    }
}
