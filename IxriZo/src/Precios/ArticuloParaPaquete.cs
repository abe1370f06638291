/*
 * Immutable value record holding an article's id, key, name, list price, Fiscal value and cost.
 */
using IxriZo.Core.Articulos;
namespace IxriZo.Precios;
/// <summary>
/// PrecioLista and Costo are nullable, so either may be absent.
/// </summary>
public sealed record ArticuloParaPaquete(int IdArticulo, string Clave, string Nombre, decimal? PrecioLista, ListaPreciosCosto.Fiscal Fiscal, decimal? Costo);
