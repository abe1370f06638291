using System.Collections.Generic;




namespace IxriZo.Core.Plataformas;



/// <summary>

/// Producto listo para mandar a Deliverect.

/// </summary>

public sealed record ProductoDeliverect(

    int TipoProducto,

    string Plu,

    string Nombre,

    long Precio,

    int Impuesto,

    IReadOnlyList<string> Categorias,

    IReadOnlyList<string> Subproductos,

    IReadOnlyDictionary<string, long> NivelesPrecio,

    int? Minimo = null,

    int? Maximo = null,

    int? MaximoPorOpcion = null);
