using System.Globalization;

namespace IxriZo.CuentasPorPagar;

/// <summary>Qué cambió en la condición de pago de un proveedor, dicho para la bitácora.</summary>
public static class CondicionPagoCambios
{
    /// <summary>
    /// Un renglón por valor que cambió («Días de crédito: 30 → 45»). Sin condición anterior, cada
    /// valor se anota como alta.
    /// </summary>
    public static IReadOnlyList<string> Cambios(CondicionPagoValores? antes, CondicionPagoValores despues)
    {
        var l = new List<string>();
        void Ver(string nombre, string? a, string? d)
        {
            if (antes is null) l.Add($"{nombre}: {d ?? "(vacío)"}");
            else if (!string.Equals(a ?? "", d ?? "", StringComparison.Ordinal))
                l.Add($"{nombre}: {a ?? "(vacío)"} → {d ?? "(vacío)"}");
        }
        static string N(decimal v) => v.ToString("0.####", CultureInfo.InvariantCulture);
        Ver("Días de crédito", antes?.DiasCredito.ToString(CultureInfo.InvariantCulture), despues.DiasCredito.ToString(CultureInfo.InvariantCulture));
        Ver("Límite de crédito", antes is null ? null : N(antes.LimiteCredito), N(despues.LimiteCredito));
        Ver("Forma de pago preferida", antes?.FormaPagoPreferida, despues.FormaPagoPreferida);
        Ver("Descuento por pronto pago", antes is null ? null : N(antes.DescuentoProntoPago), N(despues.DescuentoProntoPago));
        Ver("Días de descuento", antes?.DiasDescuento.ToString(CultureInfo.InvariantCulture), despues.DiasDescuento.ToString(CultureInfo.InvariantCulture));
        Ver("Observaciones", antes?.Observaciones, despues.Observaciones);
        return l;
    }

    /// <summary>El texto de la bitácora: proveedor, alta o cambio, quién lo autorizó y los cambios.</summary>
    public static string Detalle(string? nombreProveedor, int idProveedor, bool esNueva,
        IReadOnlyList<string> cambios, string quien)
        => $"{(esNueva ? "Alta" : "Cambio")} de la condición de pago del proveedor {nombreProveedor} ({idProveedor}), "
           + $"autorizado por {quien}: " + string.Join("; ", cambios);
}
