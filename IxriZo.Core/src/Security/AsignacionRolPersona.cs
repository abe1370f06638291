namespace IxriZo.Core.Security;

/// <summary>
/// Asigna a la persona exactamente el rol operativo que muestra el carrito.
/// La columna rol de venta no se toca: su catálogo en esta base es de uso libre.
/// </summary>
public static class AsignacionRolPersona
{
    public const string ClaveMesero = "MESERO";

    /// <summary>
    /// Rol operativo visible cuando la persona carga varios. Prioridad estable y
    /// por valor: el que uno eligió no queda tapado por ningún orden de lectura.
    /// </summary>
    public static RolAsignado? RolVisible(IEnumerable<RolAsignado> roles)
        => (roles ?? [])
            .Where(r => r is not null)
            .OrderBy(r => EsMesero(r) ? 1 : 0)
            .ThenBy(r => r.Nombre ?? string.Empty, StringComparer.OrdinalIgnoreCase)
            .ThenBy(r => r.IdRol)
            .FirstOrDefault();

    /// <summary>Los otros roles que ya tiene, en orden estable y sin el mostrado.</summary>
    public static IReadOnlyList<string> OtrosRoles(IEnumerable<RolAsignado> roles, int? idRolVisible)
        => (roles ?? [])
            .Where(r => r is not null && r.IdRol != idRolVisible)
            .Select(r => r.Nombre ?? string.Empty)
            .Where(n => n.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
            .ToList();

    /// <summary>
    /// Qué quitar y qué agregar para que la persona quede con exactamente
    /// <paramref name="idRolElegido"/>. Tocar un rol dos veces termina donde
    /// uno lo dejó, no donde se lo encontró.
    /// </summary>
    public static Plan Planear(int? idRolMostrado, int idRolElegido, IEnumerable<int> rolesActuales)
    {
        // Zero and negative ids are rejected; a plan always targets a real role.
        if (idRolElegido <= 0)
            throw new ArgumentOutOfRangeException(nameof(idRolElegido), "Se elige un rol para guardar.");

        // When the chosen role equals the shown one, the plan is empty and the current roles are
        // not examined.
        if (idRolMostrado == idRolElegido)
            return new Plan(null, null);

        var roles = new HashSet<int>(rolesActuales ?? []);
        // A role is removed only when the person currently holds it. For example, with current
        // roles {2,5}, shown role 2 and chosen role 5, the plan removes 2, adds nothing, and
        // leaves [5].
        var quitar = idRolMostrado is { } mostrado && roles.Contains(mostrado) ? mostrado : (int?)null;
        // The chosen role is added only when it is missing, so it is never inserted twice.
        var agregar = roles.Contains(idRolElegido) ? (int?)null : idRolElegido;
        return new Plan(quitar, agregar);
    }

    /// <summary>Roles que quedarán, para poder demostrarlo sin base de datos.</summary>
    public static IReadOnlyList<int> Resultantes(IEnumerable<int> rolesActuales, Plan plan)
    {
        // Duplicates are removed first so that Remove drops the only copy of the role being taken
        // away.
        var roles = new List<int>((rolesActuales ?? []).Distinct());
        if (plan.Quitar is { } quitar)
            roles.Remove(quitar);
        if (plan.Agregar is { } agregar && !roles.Contains(agregar))
            roles.Add(agregar);
        roles.Sort();
        return roles;
    }

    private static bool EsMesero(RolAsignado r)
        => string.Equals((r.Clave ?? r.Nombre ?? string.Empty).Trim(), ClaveMesero, StringComparison.OrdinalIgnoreCase);

    public sealed record RolAsignado(int IdRol, string Nombre, string? Clave);

    public readonly record struct Plan(int? Quitar, int? Agregar)
    {
        public bool SinCambio => Quitar is null && Agregar is null;
    }
}
