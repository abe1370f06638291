namespace IxriZo.Core.Ventas;

// ============================================================================
//  Kits de venta: un combo de articulos con precio especial.
// ============================================================================

/// <summary>Una oferta vigente de tipo kit: un combo con precio especial.</summary>
/// <param name="IdPaquete">Identificador del kit.</param>
/// <param name="Nombre">Nombre del kit.</param>
/// <param name="LimitePorTicket">Tope del kit por ticket, si lo hay.</param>
/// <param name="Disponible">Lo que queda de la promocion, si se conoce.</param>
/// <param name="Miembros">Los componentes del kit.</param>
public sealed record PaqueteVigente(
    int IdPaquete,
    string Nombre,
    int? LimitePorTicket,
    int? Disponible,
    IReadOnlyList<MiembroPaquete> Miembros);

/// <summary>Un componente de un kit.</summary>
/// <param name="PrecioConImpuestos">El precio de lista del componente, con impuestos.</param>
public readonly record struct MiembroPaquete(
    int IdArticulo,
    decimal Cantidad,
    decimal PrecioConImpuestos);

/// <summary>Una línea del ticket vista para armar kits.</summary>
public record struct LineaPaquete(
    int Indice,
    int IdArticulo,
    decimal Cantidad,
    int PaqueteId,
    bool SePuedePartir,
    bool EsCandidata);
