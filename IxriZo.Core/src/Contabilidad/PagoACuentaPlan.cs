namespace IxriZo.Core.Contabilidad;

/// <summary>
/// La parte de la herramienta que no depende del SQL: a partir de un pago con documento
/// "A cuenta" y de lo que sí se le aplicó a facturas, cómo se reparte el remanente.
///
/// El remanente se reparte entre los documentos de los que el proveedor aún debe, del más
/// viejo al más reciente.
/// </summary>
public static class PagoACuentaPlan
{
    // Solo un documento de este tipo lleva su Id a la aplicación.
    public const string TipoCompra = "COMPRA";

    /// <summary>
    /// Lo que hay que repartir: el pago, menos lo que ya se había aplicado a las facturas
    /// cuando se registró. Nunca negativo.
    /// </summary>
    public static decimal Remanente(decimal importePago, decimal aplicadoAFacturas)
        => Math.Max(0, R2(importePago - aplicadoAFacturas));

    /// <summary>
    /// El mayor de lo aplicado por factura y lo repartido, sin contar negativos.
    /// </summary>
    public static decimal Contribucion(decimal aplicadoPorFactura, decimal repartido)
        => Math.Max(Math.Max(0, aplicadoPorFactura), Math.Max(0, repartido));

    /// <summary>
    /// De más vencido a más reciente, y a igual fecha por el tipo del documento (ordinal,
    /// no por cultura: la regla es la misma en cualquier máquina) y por su Id. A cada
    /// documento le toca a lo más lo que tiene pendiente.
    /// </summary>
    public static IReadOnlyList<(DocumentoPorPagar Doc, decimal Importe)> Repartir(
        decimal remanente, IEnumerable<DocumentoPorPagar> documentos)
    {
        var porAplicar = new List<(DocumentoPorPagar Doc, decimal Importe)>();
        // The remainder is rounded first so every comparison is in cents, so 100.005 becomes
        // 100.01.
        var restante = R2(remanente);
        // A zero or negative remainder, or a null list, gives an empty plan.
        if (restante <= 0 || documentos is null) return porAplicar;

        foreach (var doc in documentos
                     .OrderBy(x => x.Fecha.Date)
                     .ThenBy(x => x.Tipo, StringComparer.Ordinal)
                     .ThenBy(x => x.Id))
        {
            if (restante <= 0) break;

            // Each document takes at most its Pendiente. For example, a remainder of 500 over
            // pending amounts of 300 and 400 gives 300 and then 200.
            var importe = Math.Min(doc.Pendiente, restante);
            // Documents already fully paid have a Pendiente of 0 and get no line.
            if (importe <= 0) continue;

            porAplicar.Add((doc, importe));
            // Rounding again after each subtraction keeps the leftover at two decimals.
            restante = R2(restante - importe);
        }
        return porAplicar;
    }

    /// <summary>
    /// El documento visto como aplicación de pago. Solo una compra conserva su Id.
    /// </summary>
    public static AplicacionACompra ComoAplicacion(DocumentoPorPagar d, decimal importe)
        => new(d.Tipo == TipoCompra ? d.Id : 0, d.Folio, d.Total, d.IvaPendiente,
               d.CuentaIvaPendiente, d.PagadoAntes, importe);

    /// <summary>
    /// El cálculo se comparte con la póliza de pago, para que no puedan discrepar.
    /// </summary>
    public static decimal IvaQueAcredita(DocumentoPorPagar d, decimal importe)
        => PolizaPagoProveedorPlan.IvaQueReclasifica(ComoAplicacion(d, importe));

    /// <summary>
    /// Midpoints go away from zero: 0.005 becomes 0.01 and -0.005 becomes -0.01.
    /// </summary>
    private static decimal R2(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);
}
