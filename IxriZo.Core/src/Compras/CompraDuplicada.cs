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

    /// <summary>Días de diferencia en que dos compras por el mismo total se consideran parecidas.</summary>
    public const int DiasParecida = 3;

    /// <summary>
    /// Compara la compra por capturar con las previas vivas del proveedor: la misma referencia
    /// (normalizada) es duplicada; si no, el mismo total en fechas cercanas es parecida.
    /// </summary>
    public static DictamenCompra Revisar(string? referencia, DateTime fecha, decimal total, IEnumerable<CompraRegistrada> previas)
    {
        var vivas = previas.Where(p => p is not null && !p.Cancelada).ToList();
        var r = NormalizarReferencia(referencia);
        if (r.Length > 0)
        {
            var igual = vivas.FirstOrDefault(p => NormalizarReferencia(p.Referencia) == r);
            if (igual is not null)
                return new DictamenCompra(VeredictoCompra.Duplicada,
                    $"La referencia {referencia!.Trim()} de este proveedor ya está capturada en la compra {Describir(igual)}.");
        }
        var parecida = vivas.FirstOrDefault(p => Math.Abs(p.Total - total) < 0.01m
                                                 && Math.Abs((p.Fecha.Date - fecha.Date).TotalDays) <= DiasParecida);
        return parecida is null
            ? new DictamenCompra(VeredictoCompra.Nueva, string.Empty)
            : new DictamenCompra(VeredictoCompra.Parecida,
                $"Este proveedor ya tiene una compra por el mismo total en fechas cercanas: {Describir(parecida)}.");
    }

    private static string Describir(CompraRegistrada c) =>
        $"{(string.IsNullOrWhiteSpace(c.Folio) ? "#" + c.IdCompra : c.Folio.Trim())} del {c.Fecha:dd/MM/yyyy} por {c.Total:C2}";
}
