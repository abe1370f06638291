namespace IxriZo.Core.Gastos;

public sealed partial record ImportesGasto
{
    /// <summary>
    /// Se pregunta antes de llenar el gasto cuando la factura, válida, está en otra moneda y se
    /// llevó a pesos con un tipo de cambio.
    /// </summary>
    public bool RequiereConfirmacion =>
        Procede && TipoCambio.HasValue && !string.Equals((Moneda ?? "MXN").Trim(), "MXN", StringComparison.OrdinalIgnoreCase);
}
