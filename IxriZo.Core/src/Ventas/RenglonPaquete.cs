namespace IxriZo.Core.Ventas;

/// <summary>Una columna de "Renglón · Paquete": el producto y el paquete, lado a lado.</summary>
public sealed record RenglonPaquete(
    decimal? PrecioActualConImpuestos, decimal? PrecioActualSinImpuestos,
    decimal PrecioPaqueteConImpuestos, decimal PrecioPaqueteSinImpuestos,
    decimal? Costo,
    decimal? MargenActualPct, decimal? MargenPaquetePct,
    JuicioMargen Juicio, string Motivo);

/// <summary>
/// El resumen que se ofrece al cliente cuando su combinación queda menor al individual:
/// lo que pagaría sumado contra lo que paga por el paquete y cuánto ahorra.
/// </summary>
public sealed record ResumenPaquete(
    decimal PrecioNormal, decimal ElClientePaga, decimal Ahorro,
    decimal? AhorroPct, decimal? MargenPaquetePct, decimal? MargenAntesPct);
