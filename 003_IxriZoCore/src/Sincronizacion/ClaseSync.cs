namespace IxriZo.Core.Sincronizacion;

/// <summary>Cómo viaja una tabla en la sincronización entre la central y las tiendas.</summary>
public enum ClaseSync
{
    CatalogoCentral,
    DocumentoCentral,
    MaestroConAltaEnTienda,
}
