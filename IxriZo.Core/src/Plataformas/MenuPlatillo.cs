/*
 * Immutable menu-item record in which category and base price are nullable, per-platform prices
 * are keyed by integer id, and kits list their slots.
 */
using System.Collections.Generic;

namespace IxriZo.Core.Plataformas;

public sealed record MenuPlatillo(
    int IdArticulo,
    string Nombre,
    int? IdCategoria,
    decimal? Precio,
    decimal TasaImpuesto,
    IReadOnlyDictionary<int, decimal> PreciosPorPlataforma,
    IReadOnlyList<int> Modificadores,
    bool EsKit,
    IReadOnlyList<MenuRanura> Ranuras);
