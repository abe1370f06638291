namespace IxriZo.Inventario;

/// <summary>Agrupador del kardex agrupado: familia, subfamilia o categoría del artículo.</summary>
public enum TipoAgrupador
{
    Familia,
    Subfamilia,
    Categoria,
}
