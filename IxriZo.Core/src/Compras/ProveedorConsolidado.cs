namespace IxriZo.Core.Compras;

/// <summary>
/// Un proveedor en la consolidación. El id viaja junto al nombre: en vivo
/// `comprasdatos.proveedores` repite nombre tres veces (79 filas, 76 nombres), y en
/// `intakes/compras/207.json` seis (10, 4). Dos proveedores de mismo nombre
/// son combos o contraseñas distintos; el reparto no los puede confundir.
/// </summary>
public sealed record ProveedorConsolidado(
	string Proveedor,
	int? IdProveedor,
	decimal Importe,
	int Ordenes,
	int Articulos,
	int Tiendas,
	int ArticulosConPreciosDistintos);
