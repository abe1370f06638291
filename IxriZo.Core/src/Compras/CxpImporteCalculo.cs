namespace IxriZo.Core.Compras;

/// <summary>
/// Reglas puras para derivar los impuestos de una factura XML a partir de los
/// totales firmados por el SAT.
///
/// El anexo 20 define la identidad:
///   Total = SubTotal - Descuento + Traslados - Retenciones
/// </summary>
public static class CxpImporteCalculo
{
    public readonly struct Resultado
    {
        public decimal Trasladados { get; init; }
        public decimal Retenidos { get; init; }

        /// <summary>Monto a guardar en el CXP. Es el total del CFDI,
        /// no la suma de los renglones, cuyo redondeo puede diferir.</summary>
        public decimal TotalCxP { get; init; }

        public bool IdentidadValida { get; init; }
    }

    /// <summary>
    /// Resuelve los impuestos de un XML.
    ///
    /// El traslado a nivel de encabezado (<c>cfdi:Impuestos TotalImpuestosTrasladados</c>,
    /// anexo 20 apartado 2.7) es el que el SAT firma, por eso manda. Si el XML
    /// no lo traía, se deriva de la identidad <c>Total = SubTotal - Descuento +
    /// Traslados - Retenciones</c>. Los renglones no intervienen.
    /// </summary>
    public static Resultado Calcular(
        decimal subTotal,
        decimal descuento,
        decimal trasladados,
        decimal retenidos,
        decimal totalCfdi,
        decimal tolerancia = 0.05m)
    {
        // Everything is rounded to cents first, so the identity compares values as they appear on
        // the invoice.
        subTotal = Math.Round(subTotal, 2);
        descuento = Math.Round(descuento, 2);
        trasladados = Math.Round(trasladados, 2);
        retenidos = Math.Round(retenidos, 2);
        totalCfdi = Math.Round(totalCfdi, 2);

        // El acreditable es el encabezado del SAT. Sólo se deduce si el XML venía sin él.
        var trasladadosFinal = trasladados > 0m
            ? trasladados
            : Math.Max(0m, Math.Round(totalCfdi - subTotal + descuento + retenidos, 2));

        // Example: 100 - 0 + 16 - 0 = 116 against Total 116 differs by 0, within the default 0.05.
        var identidadValida = Math.Abs(
            Math.Round(subTotal - descuento + trasladadosFinal - retenidos, 2) - totalCfdi) <= tolerancia;

        return new Resultado
        {
            Trasladados = trasladadosFinal,
            Retenidos = retenidos,
            TotalCxP = totalCfdi,
            IdentidadValida = identidadValida,
        };
    }

    /// <summary>
    /// Renglón neto del descuento: importe a dos decimales y costo unitario a
    /// seis. Sin importe se usa cantidad por valor unitario.
    /// </summary>
    public static RenglonNeto Renglon(decimal cantidad, decimal valorUnitario, decimal importe, decimal descuento)
    {
        // A zero or negative importe means it is missing and the amount is rebuilt from cantidad
        // by unit value.
        var bruto = importe > 0m ? importe : cantidad * valorUnitario;
        var neto = Math.Max(0m, bruto - Math.Max(0m, descuento));

        // With no quantity the discount is taken off the unit value directly. Example: value 10,
        // discount 3 gives 7.
        var costoUnitario = cantidad > 0m
            ? Math.Round(neto / cantidad, 6, MidpointRounding.AwayFromZero)
            : Math.Max(0m, valorUnitario - Math.Max(0m, descuento));

        return new RenglonNeto(Math.Round(neto, 2, MidpointRounding.AwayFromZero), costoUnitario);
    }

    /// <param name="BaseNeta">Importe del renglón menos su descuento.</param>
    /// <param name="CostoUnitario">Costo unitario: base neta entre cantidad.</param>
    public readonly record struct RenglonNeto(decimal BaseNeta, decimal CostoUnitario);
}
