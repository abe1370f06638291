using System.Text;

namespace IxriZo.Core.Compras;

/// <summary>
/// Compara referencias de compras (factura o nota del proveedor) para descubrir una ya capturada.
/// </summary>
public static class CompraDuplicada
{
    /// <summary>
    /// La referencia como se compara: en mayúsculas y sólo con letras y dígitos, así «fac-00123»
    /// y «FAC 00123» son la misma. Vacía si no trae ninguno.
    /// </summary>
    public static string NormalizarReferencia(string? referencia)
    {
        var sb = new StringBuilder();
        foreach (var c in (referencia ?? string.Empty).ToUpperInvariant())
            if (char.IsLetterOrDigit(c)) sb.Append(c);
        return sb.ToString();
    }
}
