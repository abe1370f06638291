namespace IxriZo.Core.Compras;

/// <summary>
/// Renglón ya resuelto contra comprasdatos: el ID cruzado con la clave viva, la descripción y la tienda.
/// El JSON local no los trae (se normalizaron a propósito); se resuelven al leer.
/// </summary>
public sealed record RenglonOrdenCompra(
	int IdOrdenCompra,
	string Folio,
	int? IdProveedor,
	string Proveedor,
	int? IdTienda,
	string Tienda,
	int IdAlmacen,
	string Almacen,
	int IdArticulo,
	string Clave,
	string CodigoProveedor,
	string Articulo,
	string Unidad,
	decimal Cantidad,
	decimal PrecioUnitario,
	decimal Importe);
