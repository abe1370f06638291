using System;
using System.Collections.Generic;
using System.Linq;

namespace IxriZo.Core.Compras;

/// <summary>
/// La unidad de agregación: un artículo pedido a un proveedor. Es la línea de la orden de compra
/// ya resuelta; las nueve fuentes (directo, DEVOLUCIÓN, combo×N, COMBO, contraseña, desgloce,
/// re-empacado, flete prorrateado, SINIVA dividido) llegan aquí como renglones comunes.
/// El resolvedor por Id decide qué hacer con un artículo del proveedor equivocado: marcarlo, no
/// colarlo — que era lo que el SQL no veía, porque `comprasordenescompradetalles.IdProveedor` y el
/// `idproveedor` del artículo vienen del mismo sitio; nunca se cruzan.
/// </summary>
public sealed class ArticuloConsolidado
{
	/// <summary>
	/// This id may be null. Keep it paired with Proveedor, because supplier names repeat and the
	/// name alone cannot tell suppliers apart.
	/// </summary>
	public int? IdProveedor { get; init; }
	public string Proveedor { get; init; } = string.Empty;

	public int IdArticulo { get; init; }

	public string Clave { get; init; } = string.Empty;
	public string CodigoProveedor { get; init; } = string.Empty;
	public string Articulo { get; init; } = string.Empty;
	public string Unidad { get; init; } = string.Empty;

	/// <summary>
	/// When Cantidad is zero, Precio reports 0 instead of dividing by zero. Otherwise it rounds to
	/// four places, away from zero: Importe 10 over Cantidad 3 gives 3.3333.
	/// </summary>
	public decimal Cantidad { get; init; }
	public decimal Importe { get; init; }

	/// <summary>
	/// Precio promedio = importe / cantidad. No es el precio del catálogo: es lo que se iba a
	/// pagar; por eso un mismo artículo puede salir a precios distintos según la compra.
	/// </summary>
	public decimal Precio => Cantidad == 0m ? 0m : Math.Round(Importe / Cantidad, 4, MidpointRounding.AwayFromZero);

	/// <summary>
	/// Menor y mayor precio unitario (renglon.PrecioUnitario) entre las órdenes que sumaron este
	/// artículo. El precio unitario se conserva igual en desgloce, combo y contraseña — son los mismos
	/// renglones POS —; por eso el mínimo y el máximo sí miden disparidad real, que <see cref="Precio"/>
	/// (total/cantidad) no mide: se borra en el promedio.
	/// </summary>
	public decimal PrecioMinimo { get; init; }
	/// <summary>
	/// These bounds come from renglon.PrecioUnitario, not from Precio. A rounded average can fall
	/// between them while the article still carries differing prices.
	/// </summary>
	public decimal PrecioMaximo { get; init; }

	/// <summary>
	/// Verdadero cuando el mismo artículo llevaba más de un precio unitario entre sus órdenes.
	/// </summary>
	public bool PreciosDistintos { get; init; }

	/// <summary>Cuánto se pidió en cada tienda, para desglosar el consolidado si se quiere.</summary>
	public IReadOnlyDictionary<string, decimal> CantidadPorTienda { get; init; } = new Dictionary<string, decimal>();

	/// <summary>Importe que aporta cada tienda; suma el <see cref="Importe"/> global.</summary>
	public IReadOnlyDictionary<string, decimal> ImportePorTienda { get; init; } = new Dictionary<string, decimal>();

	/// <summary>Órdenes que sumaron este artículo — para poder decirle a compras de dónde salió algo.</summary>
	public IReadOnlyList<string> Folios { get; init; } = Array.Empty<string>();
}

/// <summary>Lo que alimenta el despliegue: el artículo consolidado y, derivado de él, el proveedor y la tienda.</summary>
public sealed class ConsolidadoOrdenes
{
	public decimal Importe { get; init; }

	public int Ordenes { get; init; }
	public int RenglonesSinCantidad { get; init; }

	/// <remarks>
	/// Derivado de <see cref="Articulos"/>: un artículo es «con precios distintos» cuando lleva más
	/// de un precio unitario entre sus órdenes.
	/// </remarks>
	public int ArticulosConPreciosDistintos => Articulos.Count(a => a.PreciosDistintos);

	/// <summary>
	/// Only Articulos decides emptiness. An instance with Importe or Ordenes set but no articles
	/// still counts as empty.
	/// </summary>
	public bool Vacio => Articulos.Count == 0;

	/// <summary>
	/// Articulos defaults to an empty list, never null, so Vacio and ArticulosConPreciosDistintos
	/// can read it without a null check.
	/// </summary>
	public IReadOnlyList<ArticuloConsolidado> Articulos { get; init; } = Array.Empty<ArticuloConsolidado>();
	public IReadOnlyList<ProveedorConsolidado> Proveedores { get; init; } = Array.Empty<ProveedorConsolidado>();
	public IReadOnlyList<TiendaConsolidada> Tiendas { get; init; } = Array.Empty<TiendaConsolidada>();
}
