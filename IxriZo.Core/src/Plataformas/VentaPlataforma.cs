/*
 * Stateless helpers for platform sales: they clean an order reference, build a ticket name from
 * platform and reference, compute an estimated commission and decide from text whether to show it.
 */
using System.Globalization;
using System.Text;

namespace IxriZo.Core.Plataformas;

public static class VentaPlataforma
{
    public const int LargoReferencia = 40;
    public const string ClaveComisionEstimada = "RPT_PLATAFORMA_COMISION_ESTIMADA";

    /// <summary>
    /// Returns false only when the cleaned text exceeds LargoReferencia; blank input succeeds with
    /// a null reference.
    /// </summary>
    public static bool Referencia(string? texto, out string? referencia, out string motivo)
    {
        referencia = null;
        motivo = string.Empty;
        if (string.IsNullOrWhiteSpace(texto)) return true;

        var sb = new StringBuilder(texto.Length);
        foreach (char c in texto) sb.Append(char.IsControl(c) ? ' ' : c);
        string linea = sb.ToString().Trim();
        while (linea.Contains("  ", StringComparison.Ordinal)) linea = linea.Replace("  ", " ", StringComparison.Ordinal);
        if (linea.Length == 0) return true;

        if (linea.Length > LargoReferencia)
        {
            motivo = $"El número de orden tiene {linea.Length.ToString(CultureInfo.InvariantCulture)} caracteres y " +
                     $"caben {LargoReferencia.ToString(CultureInfo.InvariantCulture)}. Captúrelo sin texto de más: " +
                     "recortado se leería como otra orden.";
            return false;
        }
        referencia = linea;
        return true;
    }

    public static string NombreComanda(string? plataforma, string? referencia)
    {
        string nombre = (plataforma ?? string.Empty).Trim();
        string numero = (referencia ?? string.Empty).Trim();
        if (numero.Length == 0) return nombre;

        // A leading # is kept, so "#12" and "12" both give "Plat #12".
        string rotulo = numero.StartsWith("#", StringComparison.Ordinal) ? numero : $"#{numero}";
        return nombre.Length == 0 ? rotulo : $"{nombre} {rotulo}";
    }

    public static decimal ComisionEstimada(decimal cobrado, decimal porcentaje)
    {
        // Percentages outside (0, 100] give zero; 2.50 at 5% is 0.125, which rounds away from zero
        // to 0.13.
        if (porcentaje <= 0 || porcentaje > 100) return 0m;
        return Math.Round(cobrado * porcentaje / 100m, 2, MidpointRounding.AwayFromZero);
    }

    public static bool MostrarComisionEstimada(string? valor)
    {
        // Blank shows the commission; after trimming, only FALSE, 0 or NO in any letter case hide
        // it.
        if (string.IsNullOrWhiteSpace(valor)) return true;
        string v = valor.Trim().ToUpperInvariant();
        return v is not ("FALSE" or "0" or "NO");
    }
}
