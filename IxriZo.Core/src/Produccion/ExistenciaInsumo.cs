/*
 * Immutable record pairing an article id with nullable Hay and Exige flag.
 */
namespace IxriZo.Core.Produccion;
public sealed record ExistenciaInsumo(int IdArticulo, decimal? Hay, bool Exige);
