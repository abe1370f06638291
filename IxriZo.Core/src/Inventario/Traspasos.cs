namespace IxriZo.Core.Inventario;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Con qué almacenes UNA caja puede mover mercancía: el de la caja por sí solo
/// cuando la restricción de configuración está encendida.
/// </summary>
public readonly struct AlcanceAlmacen
{
	/// <summary>Los almacenes para los que esta vista puede mover mercancía, en el orden del
	/// catálogo.</summary>
	public IReadOnlyList<int> Permitidos { get; }

	/// <summary><c>true</c> cuando la restricción de la caja acortó <see cref="Permitidos"/>;
	/// <c>false</c> cuando se quedó abierto.</summary>
	public bool Acotado { get; }

	/// <summary>La explicacion de por que si o por que no se acoto, en una frase que el
	/// usuario pueda leer de corrido.</summary>
	public string Motivo { get; }

	internal AlcanceAlmacen(IReadOnlyList<int> permitidos, bool acotado, string motivo)
	{
		Permitidos = permitidos;
		Acotado = acotado;
		Motivo = motivo;
	}
}

/// <summary>
/// Resuelve a qué almacenes queda acotada una caja según la restricción de
/// configuración y el papel del almacén en el movimiento.
/// </summary>
public static class AlmacenAcotado
{
	/// <summary>
	/// Resuelve el alcance de una caja: <paramref name="activo"/> es la regla del negocio;
	/// <paramref name="almacenDeLaCaja"/> el almacén que la caja tiene capturado en su
	/// configuración.
	///
	/// El destino de un traspaso no se acota: si se acotara, la mercancía de una caja
	/// solo podría moverse a su mismo almacén, que es exactamente lo único que no sirve
	/// de un traspaso. El origen es el que se limita.
	/// </summary>
	public static AlcanceAlmacen Resolver(bool activo, int? almacenDeLaCaja, IEnumerable<int> catalogo, RolAlmacen rol)
	{
		var todos = new List<int>();
		// Duplicates are dropped while keeping the catalog's first-seen order; a null catalog is
		// treated as empty.
		foreach (var id in catalogo ?? Array.Empty<int>())
		{
			if (!todos.Contains(id))
				todos.Add(id);
		}

		if (!activo)
			return new AlcanceAlmacen(todos, false, "Se ofrecen todos los almacenes: la caja no está acotada a uno solo.");


		// The destination check comes before the register's warehouse is looked at, so a
		// destination is never limited, even with the rule on.
		if (rol == RolAlmacen.TraspasoDestino)
			return new AlcanceAlmacen(todos, false, "El destino de un traspaso no se acota: si se acotara, la mercancía solo podría moverse al mismo almacén del que salió.");


		// Zero or negative ids count as not set, so the rule cannot take effect without a real
		// warehouse.
		if (!almacenDeLaCaja.HasValue || almacenDeLaCaja.Value <= 0)
			return new AlcanceAlmacen(todos, false, "Esta caja no tiene almacén capturado en su configuración, así que no hay a qué acotar. Captúrelo para que la restricción surta efecto.");


		// If the register's warehouse is not in this catalog, the list is left open rather than
		// limited to a warehouse the user cannot see.
		if (!todos.Contains(almacenDeLaCaja.Value))
			return new AlcanceAlmacen(todos, false, $"El almacén de esta caja ({almacenDeLaCaja.Value}) no está entre los que este " + "usuario puede ver, así que no se acota: se ofrecen los suyos.");


		// With a single warehouse, limiting would change nothing, so it is reported as not
		// limited.
		if (todos.Count == 1)
			return new AlcanceAlmacen(todos, false, "Solo hay un almacén disponible: no hay nada que acotar.");


		return new AlcanceAlmacen(
			new[] { almacenDeLaCaja.Value },
			true,
			"Esta caja opera solo sobre su propio almacén. Para mover otro, apague la restricción en Configuración → Movimientos.");
	}

	/// <summary>
	/// El almacén que se ofrece al abrir: el de la caja cuando está entre los permitidos,
	/// y si no el primero permitido.
	/// </summary>
	public static int? Seleccion(AlcanceAlmacen alcance, int? almacenDeLaCaja)
	{
		var permitidos = alcance.Permitidos;
		// The default value of the struct has a null list, so null is handled the same as an empty
		// list.
		if (permitidos is null || permitidos.Count == 0)
			return null;


		if (almacenDeLaCaja.HasValue && permitidos.Contains(almacenDeLaCaja.Value))
			return almacenDeLaCaja.Value;


		// Falls back to the first allowed warehouse in catalog order.
		return permitidos[0];
	}
}
