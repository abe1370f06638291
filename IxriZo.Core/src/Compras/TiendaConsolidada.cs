namespace IxriZo.Core.Compras;

/// <summary>
/// Una tienda en la consolidación. El id viaja junto al nombre: el nombre repite entre tiendas
/// (`Santiago` hay 7, `Concordia` 4 en el intake de este corte) y agrupar o desglosar por nombre
/// cortaría las órdenes de tiendas distintas entre sí.
/// </summary>
public sealed record TiendaConsolidada(
	string Llave,
	string Nombre,
	int? IdTienda,
	decimal Importe,
	int Ordenes,
	int Articulos,
	int Proveedores);
