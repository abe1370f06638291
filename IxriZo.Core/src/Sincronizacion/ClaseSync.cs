namespace IxriZo.Core.Sincronizacion;

/// <summary>Cómo viaja una tabla en la sincronización entre la central y las tiendas.</summary>
public enum ClaseSync
{
    CatalogoCentral,
    DocumentoCentral,
    MaestroConAltaEnTienda,
    /// <summary>Catálogo que la tienda hospeda y escribe (modelo siempre local): sus cambios los vigila la tienda.</summary>
    CatalogoLocal,
}
