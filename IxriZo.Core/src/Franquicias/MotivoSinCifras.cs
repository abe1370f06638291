namespace IxriZo.Core.Franquicias;

/// <summary>Por qué un reporte limitado a las tiendas o almacenes del usuario no tiene cifras.</summary>
public enum MotivoSinCifras
{
    Ninguno,
    SinColumnaTienda,
    SinTiendas,
    SinColumnaAlmacen,
    SinAlmacenes,
    SinPuenteNotaCredito,
    SinAlmacenLote,
    SinAlmacenesLotes,
    SinColumnaAlmacenExistencias,
    SinAlmacenesExistencias
}
