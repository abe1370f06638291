/*
 * Immutable usage row whose Hay and Queda are nullable, unlike SeUsa.
 */
namespace IxriZo.Core.Produccion;
public sealed record RenglonUso(int IdArticulo, string Clave, string Nombre, string Unidad, decimal SeUsa, decimal? Hay, decimal? Queda, bool Falta);
