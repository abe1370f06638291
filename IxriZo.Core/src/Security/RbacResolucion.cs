using System;
using System.Collections.Generic;

namespace IxriZo.Core.Security;

/// <summary>
/// Resolución pura de RBAC por conjunto, sin tocar BD ni DI.
///
/// El conjunto de permisos de un usuario sale de sus roles; los overrides
/// explícitos se materializan en el conjunto (concede => se añade;
/// deniega => se quita). Un deniega explícito prevalece sobre cualquier rol.
/// Ante permiso vacío o conjunto ausente, este helper queda cerrado.
/// </summary>
public static class RbacResolucion
{
    /// <summary>
    /// Construye el conjunto efectivo del usuario: `permisosDeRoles` (unión
    /// de sus roles) + `explicitos` (true=concede se añade, false=deniega se
    /// quita). Un permiso denegado explícitamente no aparece aunque un rol
    /// lo conceda. Comparación case-insensitive.
    /// </summary>
    public static HashSet<string> ConjuntoEfectivo(
        IEnumerable<string> permisosDeRoles,
        IReadOnlyDictionary<string, bool>? explicitos)
    {
        // OrdinalIgnoreCase makes "func_venta_nueva" and "FUNC_VENTA_NUEVA" the same entry, so a
        // denial written in any casing still removes a grant written in another.
        var efectivos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // A null role list is treated as no roles; explicit grants can still populate the set
        // below.
        if (permisosDeRoles != null)
        {
            foreach (var permiso in permisosDeRoles)
            {
                // Blank or whitespace-only names are skipped rather than stored, so an empty
                // string can never become a grantable permission.
                if (string.IsNullOrWhiteSpace(permiso))
                {
                    continue;
                }
                // Trimming here must match the trimming in Tiene and in the removal pass,
                // otherwise " FUNC_X" would be stored and never found or removed.
                efectivos.Add(permiso.Trim());
            }
        }

        // Concesiones primero, luego los deniegas sobreescriben — garantiza
        // el caso "deniega explícito prevalece aunque un rol lo conceda"
        // sin depender del orden de iteración del diccionario.
        if (explicitos != null)
        {
            // First pass adds only grants (true); denials are skipped and handled in the second
            // pass.
            foreach (var (permiso, concedido) in explicitos)
            {
                if (!concedido || string.IsNullOrWhiteSpace(permiso))
                {
                    continue;
                }
                efectivos.Add(permiso.Trim());
            }
            // Second pass removes denials after every grant is in, so a permission granted by a
            // role or explicitly still ends up absent if it is also denied. Example: roles give
            // FUNC_CORTE_Z, explicitos has FUNC_CORTE_Z=false, result lacks it.
            foreach (var (permiso, concedido) in explicitos)
            {
                if (concedido || string.IsNullOrWhiteSpace(permiso))
                {
                    continue;
                }
                // Remove on a name that was never present is a no-op, so denying something the
                // user lacks is harmless.
                efectivos.Remove(permiso.Trim());
            }
        }

        // The caller gets a new mutable set each call; changing it does not affect any other
        // user's result.
        return efectivos;
    }

    /// <summary>
    /// ¿Tiene el usuario este permiso? `esAdmin` (lo resuelve el llamador)
    /// corta a true antes de mirar el conjunto. Un conjunto ausente o un
    /// permiso vacío siempre cierra.
    /// </summary>
    public static bool Tiene(bool esAdmin, IReadOnlySet<string>? efectivos, string permiso)
    {
        // The blank-name check comes before the admin shortcut, so even an administrator is
        // refused a blank permission.
        if (string.IsNullOrWhiteSpace(permiso))
        {
            return false;
        }
        if (esAdmin)
        {
            return true;
        }
        // A null set means no permissions, never an exception. The lookup trims the name to match
        // how entries were stored.
        return efectivos != null && efectivos.Contains(permiso.Trim());
    }

    /// <summary>
    /// Modelo tri-estado por acción: el estado explícito prevalece sobre el
    /// rol en ambas direcciones (`Concede`/`Deniega`). `loConcedeUnRol` solo
    /// entra cuando el explícito está `Neutral`. `esAdmin` corta antes de
    /// mirar el explícito; un permiso vacío nunca se concede.
    /// </summary>
    public static bool TieneDetallado(
        bool esAdmin,
        string permiso,
        PermisoExplicito explicito,
        bool loConcedeUnRol)
    {
        // Same order as Tiene: a blank name is refused even for an administrator.
        if (string.IsNullOrWhiteSpace(permiso))
        {
            return false;
        }
        if (esAdmin)
        {
            return true;
        }
        // Deniega is checked before Concede and before the role flag, so an explicit denial
        // overrides both a role grant and the admin-free path.
        if (explicito == PermisoExplicito.Deniega)
        {
            return false;
        }
        if (explicito == PermisoExplicito.Concede)
        {
            return true;
        }
        return loConcedeUnRol;
    }

    /// <summary>
    /// ¿Ve este usuario una vista concreta? Exige el permiso de grupo
    /// (`permisoGrupo`) y, si se indica, además el permiso fino
    /// (`permisoFino`). `esAdmin` corta a true.
    /// </summary>
    public static bool PuedeVerVista(
        bool esAdmin,
        IReadOnlySet<string>? efectivos,
        string permisoGrupo,
        string? permisoFino)
    {
        // Unlike Tiene, the admin shortcut runs first, so an administrator sees the view even when
        // permisoGrupo is blank.
        if (esAdmin)
        {
            return true;
        }
        // Passing false for esAdmin is deliberate: admin was already handled above, and this call
        // must only consult the set. A blank permisoGrupo fails here for non-admins.
        if (!Tiene(false, efectivos, permisoGrupo))
        {
            return false;
        }
        // A null or blank fine permission means the group permission alone is enough.
        if (string.IsNullOrWhiteSpace(permisoFino))
        {
            return true;
        }
        return Tiene(false, efectivos, permisoFino);
    }

    /// <summary>
    /// ¿Puede el autorizante asignar `permiso` a otro usuario (control de
    /// delegación: nunca subir privilegios)? Solo puede delegar lo que él
    /// mismo tiene; un conjunto vacío hace fallar cerrado.
    /// </summary>
    public static bool PuedeDelegar(bool autorizanteEsAdmin, IReadOnlySet<string>? efectivosDelAutorizante, string permiso)
        => Tiene(autorizanteEsAdmin, efectivosDelAutorizante, permiso);
}
