namespace IxriZo.Core.Compras;

/// <summary>
/// Quita del costo de una compra los impuestos que <em>traiga</em> la factura del proveedor, para dejar
/// el costo unitario neto que se maneja en el sistema.
/// </summary>
/// <remarks>
/// Las tasas llegan en fracción (0.16, 0.08) y se saturan en cero por debajo: una tasa negativa no
/// desglosaría, dividiría por menos de uno y le recargaría al costo en silencio.
/// </remarks>
public static class CostoCompraNeto
{
    /// <summary>Decimales del costo neto.</summary>
    public const int Decimales = 6;

    /// <summary>
    /// Costo neto de un costo capturado con impuestos puestos. Si no se capturó con impuestos, se devuelve tal cual.
    /// </summary>
    /// <param name="capturadoConImpuesto">Si el costo capturado trae los impuestos dentro.</param>
    /// <param name="tasaIva">Tasa de IVA en fracción. Cero si la factura no trae IVA.</param>
    /// <param name="iepsTipoFactor"><c>Tasa</c> / <c>Cuota</c>, o cadena vacía.</param>
    /// <param name="iepsValor">La tasa del IEPS en fracción, o el importe por unidad si es por cuota.</param>
    /// <param name="iepsEsCosto">
    /// Si el IEPS entra en el costo: entonces solo se desglosa el IVA.
    /// </param>
    public static decimal Neto(decimal costoCapturado, bool capturadoConImpuesto, decimal tasaIva, string iepsTipoFactor, decimal iepsValor, bool iepsEsCosto = false)
    {
        // A cost captured without taxes is already net. It is returned as is, without rounding to
        // Decimales.
        if (!capturadoConImpuesto) return costoCapturado;
        // Cero o negativo no se desglosa.
        if (costoCapturado <= 0) return costoCapturado;

        decimal tasa = tasaIva > 0 ? tasaIva : 0;
        decimal ieps = iepsValor > 0 ? iepsValor : 0;

        // Nada -o solo cero- que desglosar: el precio está completo.
        if (tasa == 0 && ieps == 0) return costoCapturado;

        // El IEPS entra como costo y no hay IVA: no hay nada que desglosar.
        if (iepsEsCosto && tasa == 0) return costoCapturado;

        // Worked examples at IVA 0.16. By rate 0.08: 125.28 / (1.08 × 1.16) = 100. By cuota 10:
        // 127.6 / 1.16 − 10 = 100. With IEPS as cost: 116 / 1.16 = 100.
        decimal neto = iepsEsCosto
            ? costoCapturado / (1m + tasa)
            : EsCuota(iepsTipoFactor)
                ? costoCapturado / (1m + tasa) - ieps
                : costoCapturado / ((1m + ieps) * (1m + tasa));
        // A cuota larger than the pre-IVA price would give a negative cost, so the result is
        // floored at zero and then rounded to 6 places.
        return Math.Round(Math.Max(0m, neto), Decimales);
    }

    /// <summary>
    /// Costo capturado <em>con</em> impuestos puestos a partir del costo neto: el inverso de
    /// <see cref="Neto"/>.
    /// </summary>
    public static decimal Bruto(
        decimal costoNeto,
        decimal tasaIva,
        string iepsTipoFactor,
        decimal iepsValor,
        bool iepsEsCosto = false)
    {
        decimal tasa = tasaIva > 0 ? tasaIva : 0;
        decimal ieps = iepsValor > 0 ? iepsValor : 0;
        // Bruto does not check capturadoConImpuesto and does not round. It mirrors the formulas in
        // Neto, for example (100 + 10) × 1.16 = 127.6.
        if (iepsEsCosto) return costoNeto * (1m + tasa);
        // (Neto + cuota) × (1 + IVA): el IVA corre sobre la cuota.
        return EsCuota(iepsTipoFactor) ? (costoNeto + ieps) * (1m + tasa) : costoNeto * (1m + ieps) * (1m + tasa);
    }

    /// <summary>
    /// Any factor other than "Cuota", including empty or null, is treated as a rate. This holds
    /// even when iepsValor is a per-unit amount.
    /// </summary>
    private static bool EsCuota(string tipoFactor) =>
        string.Equals(tipoFactor, "Cuota", StringComparison.OrdinalIgnoreCase);
}
