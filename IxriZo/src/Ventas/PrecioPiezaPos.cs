using IxriZo.Articulos;
using IxriZo.Core.Ventas;

namespace IxriZo.Ventas;

/// <summary>
/// Precio neto al cliente de una pieza en el POS: el unitario de lista con las tasas del
/// artículo (catálogo en <see cref="ArticuloCache"/>) y los impuestos que usa la caja, con el
/// mismo cálculo que el cobro (<see cref="PrecioAlCliente"/>).
/// </summary>
public static class PrecioPiezaPos
{
    /// <summary>
    /// Las tasas que pesan sobre el artículo en esta caja: IVA de su esquema (cero si es exento)
    /// e IEPS si lo tiene, cada uno solo si la caja lo usa.
    /// </summary>
    public static PrecioAlCliente.Tasas Tasas(int idArticulo, bool usarIva, bool usarIeps)
    {
        var art = ArticuloCache.Obtener(idArticulo);
        return PrecioAlCliente.TasasDelArticulo(usarIva, usarIeps, art.ObjetoImp,
            art.Exento ? 0m : art.TasaIvaEsquema ?? 0m, art.IepsEsCuota,
            art.TieneIeps ? art.IepsTasaOCuota : 0m);
    }

    /// <summary>Precio neto de una pieza a partir del unitario de lista.</summary>
    public static decimal Precio(int idArticulo, decimal precioLista, bool impuestosPrendidos, bool usarIva, bool usarIeps)
        => PrecioAlCliente.DeUnaPieza(precioLista, ArticuloCache.Obtener(idArticulo).PrecioIncluyeImpuesto,
            impuestosPrendidos, Tasas(idArticulo, usarIva, usarIeps));
}
