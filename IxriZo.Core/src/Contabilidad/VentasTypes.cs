namespace IxriZo.Core.Contabilidad;

/// <summary>
/// Un renglón vendido para <c>CierreDiario.Calcular</c>: el equivalente al
/// renglón agregado por artículo del cierre del día.
/// <paramref name="Base"/> es el subtotal facturable (ventas − devoluciones).
/// </summary>
public sealed record RenglonVendido(
    int IdArticulo, decimal Cantidad, decimal Base,
    IReadOnlyList<ImpuestoTrasladado> Iva, IReadOnlyList<ImpuestoTrasladado> Ieps,
    decimal? CostoUnitario,
    ClaseIvaVenta Clase = ClaseIvaVenta.General)
{
    /// <summary>Total del renglón: base más IVA e IEPS trasladados.</summary>
    public decimal Total => Base
                          + (Iva  ?? Array.Empty<ImpuestoTrasladado>()).Sum(i => i.Importe)
                          + (Ieps ?? Array.Empty<ImpuestoTrasladado>()).Sum(i => i.Importe);
}

/// <summary>
/// Una pieza devuelta en el periodo, con el compuesto al que pertenece si lo hay.
/// </summary>
public readonly record struct PiezaDevuelta(int IdArticulo, int? IdCompuesto, decimal Cantidad);

/// <summary>
/// Un componente vendido de un artículo compuesto.
/// </summary>
public readonly record struct ComponenteVendido(int IdCompuesto, int IdArticulo, decimal Cantidad);

/// <summary>
/// Una pieza del periodo que no casó con ningún ticket, con el precio y los
/// costos del artículo.
/// </summary>
public readonly record struct PiezaSinTicket(
    int IdArticulo, decimal Cantidad,
    decimal? PrecioUnitario, decimal? CostoPromedio, decimal? CostoUltimo);
