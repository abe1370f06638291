using System.Text.Json.Serialization;

namespace IxriZo.Core.Plataformas;

/// <summary>
/// One ordered line; modifiers nest recursively in Subarticulos. A sub-item's QUANTITY is always 0,
/// so its effective quantity is derived from the parent line and Accion.
/// </summary>
public sealed record ArticuloOrden(

    string Plu, // <- ITEM[n(1).PLU$] En la API Halley es InternalId
    string Nombre, // <- ITEM[n(1).NAME$]
    decimal PrecioUnitario, // <- ITEM[n(1).GROSS_UNIT_PRICE#] y va el precio del articulo no del modificador, y este no lleva QUANTITY se calcula a partir del articulo padre y su STATE#
    decimal Cantidad, // <- ITEM[n(1).QUANTITY#]
    string Nota, // <- Solo para subarticulos, si son instrucciones o extras ITEM[n(1).COMMENT$]

    /// <summary>
    /// Acciones que puedeb (o no) llevar los subarticulos de un <see cref="ArticuloOrden"/> o bien una sin relevancia entre sus
    /// decimales y los esperados por la plataforma Rappi<br/>
    /// Del 0 al 3: STATE#
    /// </summary> 
    AccionModificador Accion,

    IReadOnlyList<int> Descuentos,
    IReadOnlyList<ArticuloOrden> Subarticulos // Solo aparecen en productos, y no lleva ITEM[n(1).QUANTITY#] siempre es 0, algunos no llevan ni TAX0#
);

/// <summary>
/// A discount as serialized with the snake_case names below. Importe is the full amount, split
/// between ImporteRestaurante and ImportePlataforma.
/// </summary>
public sealed record DescuentoOrden(

    [property: JsonPropertyName("id_promocion")] int Referencia, // REFERENCE# 0 cuando se aplicó por código
    [property: JsonPropertyName("tipo_promocion")] string Tipo, //"EXTERNAL" mediante código, "EPROMOTION"
    [property: JsonPropertyName("proveedor_promocion")] string Proveedor, // "--%--", "DELIVERY", nombre si es any-deal, "MAGICOD..."
    [property: JsonPropertyName("nombre_promocion")] string Nombre, // "", de momento solo he visto ingles NAME LANGUAJE: "EN"
    [property: JsonPropertyName("amount")] decimal Importe, // Paid O NUMERIC_AMOUNT
    [property: JsonPropertyName("amount_restaurant")] decimal ImporteRestaurante, // STORE_DISCOUNT O NUMERIC_PAID
    [property: JsonPropertyName("amount_rappi")] decimal ImportePlataforma // RAPPI_DISCOUNT O NUMERIC_PAID
);

/// <summary>
/// Extra charges on top of the items, serialized with the snake_case names below.
/// </summary>
public sealed record CargosOrden(

    [property: JsonPropertyName("shipping")] decimal Envio, // DELIVERY O SHIPPING_AMOUNT
    [property: JsonPropertyName("service")] decimal Servicio, // SERVICE O COLLECTION_FEE O SERVICE
    [property: JsonPropertyName("bag")] decimal Bolsa, // PACKAGE_BAGS O PACKAGING
    [property: JsonPropertyName("minimum_order")] decimal PedidoMinimo, // Mínimo
    [property: JsonPropertyName("tip_amount")] decimal Propina, // Propina
    [property: JsonPropertyName("rider_tip")] decimal PropinaRepartidor // Alguna propina?
)
{
    /// <summary>
    /// Shared all-zero instance for orders without charges; safe to reuse because the record is
    /// immutable.
    /// </summary>
    public static readonly CargosOrden Ninguno = new(0, 0, 0, 0, 0, 0);
    /// <summary>
    /// Sum of every charge, e.g. shipping 30 + service 5 + bag 2 + tip 10 = 47.
    /// </summary>
    public decimal Total => Envio + Servicio + Bolsa + PedidoMinimo + Propina + PropinaRepartidor; // para las plataformas que lo mandan y calculan como Babel
}
