namespace IxriZo.Core.Security;

/// <summary>
/// Reglas de negocio, puras y sin base de datos, de la ficha de un usuario y de su relación con
/// los puestos.
/// </summary>
public static class ReglasUsuarios {
	/// <summary>
	/// Asignar o retirar el puesto Administrador lo puede hacer solo quien tiene ese puesto.
	/// Devuelve null si no aplica, o el mensaje.
	/// </summary>
	public static string? ProblemaPuestoAdmin(bool sesionEsAdmin, bool eraAdmin, bool seraAdmin) {
		// Only a change to the Administrator role needs an administrator session. Keeping it, or
		// staying without it, never returns a message.
		bool cambia = eraAdmin != seraAdmin;
		return cambia && !sesionEsAdmin ? MensajePuestoAdmin : null;
	}

	public const string MensajeAutoRetiro =
		"No es posible retirarse a sí mismo el permiso de administrar usuarios; debe hacerlo otro usuario autorizado.";

	/// <summary>El último administrador activo: no puede quedarse sin el puesto.</summary>
	public const string MensajeUltimoAdmin =
		"El último administrador activo no puede quedarse sin el puesto Administrador; primero debe asignarse ese puesto a otro usuario activo.";

	/// <summary>Aviso cuando otra terminal modificó los permisos del usuario.</summary>
	public const string MensajeConcurrencia =
		"Los permisos de este usuario fueron modificados en otra terminal; se recargará la información.";

	public const string MensajePuestoAdmin =
		"Solo un usuario con el puesto Administrador puede asignar o retirar el puesto Administrador.";

	public const string MensajeUltimoAdminDesactivar =
		"El último administrador activo no puede desactivarse; primero debe asignarse el puesto Administrador a otro usuario activo.";

	public const string MensajeAutoDesactivar =
		"No es posible desactivar al propio usuario; debe hacerlo otro usuario autorizado.";

	public const string MensajeSoloAdminSobreAdmin =
		"Solo un usuario con el puesto Administrador puede activar, desactivar o eliminar a un Administrador.";

	public const string MensajeContrasenaAdmin =
		"Solo un usuario con el puesto Administrador puede restablecer la contraseña de un Administrador.";

	public const string MensajeFaltaUsuario = "Falta el nombre de usuario.";
	public const string MensajeFaltaNombre = "Falta el nombre completo.";
	public const string MensajeFaltaTienda = "Falta la tienda predeterminada.";
	public const string MensajeFaltaPuesto =
		"Falta el puesto. Toda persona necesita un puesto para operar el sistema.";
	public const string MensajeFaltaContrasena = "Falta la contraseña.";
	public const string MensajeContrasenaEspacios =
		"La contraseña no puede formarse solo con espacios.";
	public const string MensajeBajaPropia = "No es posible eliminar al propio usuario.";
	public const string MensajeBajaUltimoAdmin = "El último administrador activo no puede eliminarse.";
	public const string MensajeBajaSinConexion =
		"La caja trabaja sin conexión con el servidor central. Eliminar a una persona solo se hace con conexión, para que la baja llegue a todas las cajas.";
	public const string MensajeBajaNoVerificable =
		"No fue posible comprobar si el usuario tiene registros en el sistema; no se eliminó.";
	public const string MensajeDatosAdmin =
		"Solo un usuario con el puesto Administrador puede modificar los datos de un Administrador.";

	/// <summary>
	/// Los puestos que deben quedar al pasar del puesto mostrado al elegido, y si hay que escribir
	/// el puesto de mesero según la casilla Mesas.
	/// </summary>
	public static PuestosResultantes ResolverPuestos(
		IEnumerable<int> actuales,
		int? idMostrado,
		int? idElegido,
		Func<int, bool> esMesero,
		bool casillaMesas,
		bool atendiaAlCargar,
		Func<int?> puestoMesero) {
		ArgumentNullException.ThrowIfNull(esMesero);
		ArgumentNullException.ThrowIfNull(puestoMesero);
		// Duplicates are removed first, so the single Remove below clears the replaced role
		// completely. A null list is treated as empty.
		var vigentes = (actuales ?? []).Distinct().ToList();
		// A null, zero or negative choice means "keep the shown role", so elegido falls back to
		// idMostrado.
		int? elegido = idElegido is > 0 ? idElegido : idMostrado;
		var plan = default(AsignacionRolPersona.Plan);
		// A plan is made only for a real change. Otherwise the default Plan is used, and its
		// SinCambio value drives puestoCambio below.
		if (elegido is { } el && el != idMostrado) {
			plan = AsignacionRolPersona.Planear(idMostrado, el, vigentes);
		}
		var nuevos = new List<int>(vigentes);
		if (plan.Quitar is { } quitar) {
			nuevos.Remove(quitar);
		}
		// The Contains check keeps Roles free of duplicates when the chosen role was already held.
		if (plan.Agregar is { } agregar && !nuevos.Contains(agregar)) {
			nuevos.Add(agregar);
		}
		bool puestoCambio = !plan.SinCambio;
		bool elegidoEsMesero = elegido is { } idElegidoFinal && esMesero(idElegidoFinal);
		bool mostradoEsMesero = idMostrado is { } mostrado && esMesero(mostrado);
		// && binds tighter than ||, so the checkbox alone is enough. Otherwise a waiter role
		// counts only if the role changes or the person already served tables. Example: box off,
		// waiter role chosen, role unchanged, not serving at load gives false. The same case with
		// a role change gives true.
		bool atiendeMesas = casillaMesas || elegidoEsMesero && (puestoCambio || atendiaAlCargar);
		bool mesasCambio = atiendeMesas != atendiaAlCargar;
		// The waiter role is rewritten when table service flips, or when the role change moves
		// onto or off a waiter role. Otherwise, existing waiter roles are left as they are.
		bool escribirMesero = mesasCambio ||
			puestoCambio && (elegidoEsMesero || mostradoEsMesero);
		// Con mesas asegura un puesto de mesero; sin ellas quita todos los de mesero.
		if (escribirMesero) {
			if (!atiendeMesas) {
				// Removes every waiter role, not just one, so no leftover role keeps the person
				// serving tables.
				nuevos.RemoveAll(r => esMesero(r));
			} else if (!nuevos.Any(esMesero) &&
				puestoMesero() is { } idMesero) {
				nuevos.Add(idMesero);
			}
		}
		return new PuestosResultantes(
			plan.Quitar, plan.Agregar, nuevos,
			AtiendeMesas: atiendeMesas, MesasCambio: mesasCambio, EscribirMesero: escribirMesero);
	}

	/// <param name="Quitar">El puesto que se sustituyó, o null.</param>
	/// <param name="Agregar">El puesto que se eligió, o null.</param>
	/// <param name="Roles">Los puestos que quedan.</param>
	/// <param name="AtiendeMesas">Si la persona atiende mesas.</param>
	/// <param name="MesasCambio">Si la atención de mesas cambió respecto de la carga.</param>
	/// <param name="EscribirMesero">Si hay que escribir el puesto de mesero.</param>
	public sealed record PuestosResultantes(
		int? Quitar, int? Agregar, IReadOnlyList<int> Roles,
		bool AtiendeMesas, bool MesasCambio, bool EscribirMesero);

	/// <summary>
	/// Quien se edita a sí mismo no puede quedarse sin el permiso de administrar usuarios.
	/// Devuelve null si no aplica, o el mensaje.
	/// </summary>
	public static string? ProblemaAutoRetiro(int idEditado, int idSesion, bool sesionSeraAdmin, bool tendraCfgUsuarios) =>
		idEditado == idSesion && !sesionSeraAdmin && !tendraCfgUsuarios ? MensajeAutoRetiro : null;

	/// <summary>
	/// El último administrador activo no puede perder el puesto Administrador. Devuelve null si no
	/// aplica, o el mensaje.
	/// </summary>
	public static string? ProblemaUltimoAdmin(bool eraAdmin, bool seraAdmin, bool activo, int otrosAdminsActivos) =>
		eraAdmin && !seraAdmin && activo && otrosAdminsActivos == 0 ? MensajeUltimoAdmin : null;

	/// <summary>
	/// Las asignaciones, las reglas explícitas, las cajas y los datos de un usuario, para saber si
	/// hay cambios sin guardar.
	/// </summary>
	public sealed record FotoUsuario(
		IReadOnlySet<int> Roles,
		IReadOnlyDictionary<string, bool> Explicitos,
		IReadOnlySet<int> Cajas,
		int? IdFranquiciatario,
		bool AtiendeMesas,
		DatosFoto? Datos = null);

	/// <summary>
	/// Igual si son la misma fotografía de un usuario; las claves de las reglas explícitas se
	/// comparan sin distinguir mayúsculas.
	/// </summary>
	public static bool MismaFoto(FotoUsuario a, FotoUsuario b) {
		// The same instance short-circuits. Otherwise Roles and Cajas are compared as sets, so
		// order does not matter.
		if (ReferenceEquals(a, b)) return true;
		return a.IdFranquiciatario == b.IdFranquiciatario
		       && a.AtiendeMesas == b.AtiendeMesas
		       && a.Roles.SetEquals(b.Roles)
		       && a.Cajas.SetEquals(b.Cajas)
		       && ExplicitosNormalizados(a).SetEquals(ExplicitosNormalizados(b))
		       && Equals(a.Datos, b.Datos);
	}

	/// <summary>
	/// Keys are uppercased invariantly. If two keys differ only in case and carry different values,
	/// both pairs stay in the set.
	/// </summary>
	private static HashSet<(string Clave, bool Concedido)> ExplicitosNormalizados(FotoUsuario f) =>
		f.Explicitos.Select(k => (k.Key.ToUpperInvariant(), k.Value)).ToHashSet();

	/// <summary>Los datos de una ficha de usuario tal como se leyeron.</summary>
	public sealed record DatosFoto(
		string? Usuario, string Nombre, bool Activo, int? IdTienda,
		int? IdCaja, int? IdVendedor, bool EsRepartidor, DateTime? ContrasenaActualizada);

	/// <summary>Los datos de una ficha de usuario tal como se piden guardar.</summary>
	public sealed record DatosUsuario(
		string? Usuario, string Nombre, bool Activo, int? IdTienda,
		int? IdCaja, int? IdVendedor, bool EsRepartidor);

	/// <summary>
	/// Lo que cambió en los datos de una ficha, en español para el aviso al salir, en el orden de
	/// la pantalla.
	/// </summary>
	public static IReadOnlyList<string> PiezasCambioDatos(
		DatosFoto antes, DatosUsuario despues, bool contrasenaRestablecida,
		bool exigirCambio, Func<int?, string> nombreTienda, Func<int?, string> nombreCaja,
		Func<int?, string> nombreVendedor) {
		ArgumentNullException.ThrowIfNull(antes);
		ArgumentNullException.ThrowIfNull(despues);
		ArgumentNullException.ThrowIfNull(nombreTienda);
		ArgumentNullException.ThrowIfNull(nombreCaja);
		ArgumentNullException.ThrowIfNull(nombreVendedor);
		var piezas = new List<string>();
		// The comparison uses trimmed names, so a change in surrounding spaces alone is not listed
		// as a change.
		if (!string.Equals(NormalizarUsuario(antes.Usuario), NormalizarUsuario(despues.Usuario), StringComparison.Ordinal)) {
			piezas.Add($"usuario «{NormalizarUsuario(antes.Usuario)}» → «{NormalizarUsuario(despues.Usuario)}»");
		}

		// A null name is treated as empty, so null and "" compare as equal.
		string nombreAntes = (antes.Nombre ?? "").Trim(), nombreDespues = (despues.Nombre ?? "").Trim();
		if (!string.Equals(nombreAntes, nombreDespues, StringComparison.Ordinal)) {
			piezas.Add($"nombre «{nombreAntes}» → «{nombreDespues}»");
		}

		if (antes.Activo != despues.Activo) {
			piezas.Add("activo: " + SiNo(antes.Activo) + " → " + SiNo(despues.Activo));
		}

		if (antes.IdTienda != despues.IdTienda) {
			piezas.Add(
				$"tienda «{nombreTienda(antes.IdTienda)}» → «{nombreTienda(despues.IdTienda)}»");
		}

		if (antes.IdCaja != despues.IdCaja) {
			piezas.Add(
				$"caja predeterminada «{(antes.IdCaja is null ? "la de la terminal" : nombreCaja(antes.IdCaja))}» → "
				+ $"«{(despues.IdCaja is null ? "la de la terminal" : nombreCaja(despues.IdCaja))}»");
		}

		if (antes.IdVendedor != despues.IdVendedor) {
			piezas.Add(
				$"vendedor «{(antes.IdVendedor is null ? "ninguno" : nombreVendedor(antes.IdVendedor))}» → "
				+ $"«{(despues.IdVendedor is null ? "ninguno" : nombreVendedor(despues.IdVendedor))}»");
		}

		if (antes.EsRepartidor != despues.EsRepartidor) {
			piezas.Add("entrega cuenta propia en el corte: "
			           + SiNo(antes.EsRepartidor) + " → " + SiNo(despues.EsRepartidor));
		}

		// A password reset is always listed when requested, even if every other field is
		// unchanged.
		if (contrasenaRestablecida) {
			piezas.Add(exigirCambio
				? "contraseña restablecida, con cambio obligatorio al ingresar"
				: "contraseña restablecida, sin cambio obligatorio");
		}

		// The items come out in screen order: user, name, active, store, till, seller, delivery,
		// password. An empty list means no data changes.
		return piezas;
	}

	private static string SiNo(bool valor) => valor ? "sí" : "no";

	public static string MensajeBajaConOperacion(string donde) =>
		$"Este usuario ya tiene registros en el sistema ({donde}); no se elimina para conservar el rastro.";

	public static string MensajeUsuarioRepetido(string usuario) =>
		$"Ya existe un usuario «{usuario}». Debe elegirse otro nombre de usuario.";

	public static string MensajeLargo(string campo, int largo) =>
		$"{campo} admite como máximo {largo} caracteres.";

	public static string NormalizarUsuario(string? usuario) => (usuario ?? "").Trim();

	/// <summary>
	/// Valida la ficha: usuario, nombre, tienda, puesto en el alta y contraseña. Devuelve el
	/// mensaje, o null si la ficha es válida.
	/// </summary>
	public static string? ValidarDatos(
		DatosUsuario d, string? contrasenaNueva, bool esAlta, bool tienePuesto, int largoUsuario, int largoNombre) {
		ArgumentNullException.ThrowIfNull(d);
		string usuario = NormalizarUsuario(d.Usuario);
		if (usuario.Length == 0) return MensajeFaltaUsuario;
		// Length is measured after trimming, so surrounding spaces do not count toward
		// largoUsuario.
		if (usuario.Length > largoUsuario) return MensajeLargo("El nombre de usuario", largoUsuario);
		string nombre = (d.Nombre ?? "").Trim();
		if (nombre.Length == 0) return MensajeFaltaNombre;
		if (nombre.Length > largoNombre) return MensajeLargo("El nombre completo", largoNombre);
		if (d.IdTienda is null) return MensajeFaltaTienda;
		// The role is required only for a new record, so an edit may leave tienePuesto false.
		if (esAlta && !tienePuesto) return MensajeFaltaPuesto;
		// On an edit, an empty or null password means "not changed" and the record is valid. Only
		// a new record requires one.
		if (string.IsNullOrEmpty(contrasenaNueva)) return esAlta ? MensajeFaltaContrasena : null;
		return ProblemaContrasena(contrasenaNueva);
	}

	/// <summary>
	/// La contraseña no puede faltar ni formarse solo con espacios.
	/// </summary>
	public static string? ProblemaContrasena(string? contrasena) {
		if (string.IsNullOrEmpty(contrasena)) return MensajeFaltaContrasena;
		// The password itself is never trimmed when stored; it is only checked that it is not all
		// spaces. For example, "  a " passes.
		if (contrasena.Trim().Length == 0) return MensajeContrasenaEspacios;
		return null;
	}

	/// <summary>
	/// Si la edición activa o desactiva al usuario: nadie se desactiva a sí mismo, sobre un
	/// Administrador solo actúa otro Administrador y el último administrador activo no se
	/// desactiva. Devuelve el mensaje o null si no aplica.
	/// </summary>
	public static string? ProblemaDesactivacion(
		int idEditado, int idSesion, bool estabaActivo, bool quedaActivo, bool eraOSeraAdmin,
		int otrosAdminsActivos, bool sesionEsAdmin) {
		// The checks run in order: self-deactivation first, then the administrator lock, then
		// last-admin. Reactivating an administrator also requires an administrator session.
		if (estabaActivo == quedaActivo) return null;   // no cambia
		if (!quedaActivo && idEditado == idSesion) return MensajeAutoDesactivar;
		if (eraOSeraAdmin && !sesionEsAdmin) return MensajeSoloAdminSobreAdmin;
		// Applies only when deactivating. Reactivating the last administrator is never blocked
		// here.
		if (!quedaActivo && eraOSeraAdmin && otrosAdminsActivos == 0) return MensajeUltimoAdminDesactivar;
		return null;
	}

	/// <summary>
	/// Restablecer la contraseña de un administrador lo permite solo quien también tiene el puesto
	/// Administrador. Devuelve null si no aplica, o el mensaje.
	/// </summary>
	public static string? ProblemaContrasenaAdmin(bool sesionEsAdmin, bool esAdmin, bool contrasenaRestablecida) =>
		contrasenaRestablecida && esAdmin && !sesionEsAdmin ? MensajeContrasenaAdmin : null;

	/// <summary>
	/// Mismo candado que <see cref="ProblemaContrasenaAdmin"/> para los datos de un
	/// Administrador. Devuelve null si no aplica, o el mensaje.
	/// </summary>
	public static string? ProblemaDatosAdmin(bool sesionEsAdmin, bool esAdmin, bool datosCambian) =>
		datosCambian && esAdmin && !sesionEsAdmin ? MensajeDatosAdmin : null;

	/// <summary>
	/// Los candados de la baja: la propia, la de un Administrador por quien no lo es y la del
	/// último administrador activo. Devuelve el mensaje, o null si la baja es posible.
	/// </summary>
	public static string? ProblemaBaja(
		int idEditado, int idSesion, bool esAdmin, bool activo, int otrosAdminsActivos, bool sesionEsAdmin) {
		// Self-deletion is checked before the administrator locks, so deleting oneself always gets
		// MensajeBajaPropia.
		string? propia = ProblemaBajaPropia(idEditado, idSesion);
		if (propia is not null) return propia;
		if (esAdmin && !sesionEsAdmin) return MensajeSoloAdminSobreAdmin;
		// Only an active administrator counts as the last one. An inactive administrator with no
		// other active administrators can still be deleted.
		if (esAdmin && activo && otrosAdminsActivos == 0) return MensajeBajaUltimoAdmin;
		return null;
	}

	/// <summary>
	/// El candado propio de la baja: nadie se elimina a sí mismo.
	/// </summary>
	public static string? ProblemaBajaPropia(int idEditado, int idSesion) =>
		idEditado == idSesion ? MensajeBajaPropia : null;

	/// <summary>
	/// Eliminar a una persona solo se hace con conexión con el servidor central.
	/// </summary>
	public static string? ProblemaBajaSinConexion(bool enModoLocal) =>
		enModoLocal ? MensajeBajaSinConexion : null;
}
