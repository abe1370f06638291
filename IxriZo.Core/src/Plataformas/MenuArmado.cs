/*
 * Bundles an assembled Deliverect catalog (products, categories, price levels, skipped entries and
 * warnings) and counts the dishes among its products.
 */
using System;

using System.Collections.Generic;

using System.Linq;



namespace IxriZo.Core.Plataformas;



/// <summary>

/// Catálogo Deliverect armado, con lo omitido y los avisos.

/// </summary>

public sealed record MenuArmado(

    IReadOnlyList<ProductoDeliverect> Productos,

    IReadOnlyList<MenuCategoria> Categorias,

    IReadOnlyList<MenuNivelPrecio> Niveles,

    IReadOnlyList<string> Omitidos,

    IReadOnlyList<string> Avisos)

{

    /// <summary>
    /// Counts only products with type 1 or 4 whose PLU is interpreted as an article.
    /// </summary>
    public int Platillos => Productos.Count(p =>

        (p.TipoProducto == 1 || p.TipoProducto == 4)

        && PluDeliverect.Interpretar(p.Plu).Tipo == TipoPlu.Articulo);

}
