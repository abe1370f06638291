using IxriZo.Core.Datos;

namespace IxriZo.Core.Security;

/// <summary>
/// Reglas del catálogo <b>editable</b> de puestos de la pantalla Usuarios.
/// El puesto Administrador y el puesto Mesero quedan protegidos.
/// </summary>
public static class ReglasPuestos
{
    /// <summary>Largo máximo del nombre de un puesto.</summary>
    public const int LargoMaximoNombre = 50;

    /// <summary>Clave del puesto del administrador. Sus permisos no se editan.</summary>
    public const string ClaveAdministrador = "ADMIN";

    /// <summary>Clave alterna del puesto del administrador, con el nombre completo.</summary>
    public const string ClaveAdministradorLegado = "ADMINISTRADOR";

    /// <summary>Puesto del módulo de restaurante: el que se asigna a cada mesero.</summary>
    public const string ClaveMesero = "MESERO";

    /// <summary>Permiso que da acceso a un módulo: vive en el área «Accesos a módulos».</summary>
    public const string PrefijoModulo = "FUNC_MODULO_";

    /// <summary>Normaliza el nombre o la clave para comparar: sin acentos ni mayúsculas, y con
    /// los espacios reducidos a uno. Así «María   Pérez», «maria perez» y «MARIA PÉREZ» son el mismo
    /// puesto.</summary>
    public static string Normalizar(string texto)
    {
        // Splitting with RemoveEmptyEntries and joining with one space collapses runs of spaces
        // and drops leading and trailing ones; for example "  maria   perez " becomes "MARIA
        // PEREZ".
        var despejado = TextoBusqueda.Normalizar(texto)
            .Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return string.Join(' ', despejado).ToUpperInvariant();
    }

    /// <summary>El puesto bloqueado del administrador: clave <c>ADMIN</c>; se acepta también
    /// <c>ADMINISTRADOR</c> como clave.</summary>
    public static bool EsAdministrador(string clave)
    {
        // Unlike EsMesero, this only trims and ignores case, without removing accents or
        // collapsing inner spaces, so "ADMÍN" is not treated as the administrator.
        var normal = (clave ?? string.Empty).Trim();
        return normal.Equals(ClaveAdministrador, StringComparison.OrdinalIgnoreCase)
            || normal.Equals(ClaveAdministradorLegado, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>El puesto bloqueado del módulo de restaurante: clave <c>MESERO</c>.</summary>
    public static bool EsMesero(string clave) => Normalizar(clave) == ClaveMesero;

    /// <summary>Valida el nombre de un puesto contra los ya existentes.
    /// <paramref name="otros"/> son los demás puestos (sin el que se está capturando), proyectados
    /// a nombre y clave. Devuelve el motivo del rechazo o <c>null</c> si el nombre es válido.</summary>
    public static string? ProblemaNombre(string nombre, IEnumerable<Otro> otros)
    {
        // The length limit is checked on the trimmed text, so surrounding spaces do not count
        // toward the 50 characters.
        var escrito = (nombre ?? string.Empty).Trim();
        if (escrito.Length == 0) return "Capture el nombre del puesto.";
        if (escrito.Length > LargoMaximoNombre)
            return $"El nombre del puesto admite como máximo {LargoMaximoNombre} caracteres.";
        var normal = Normalizar(escrito);
        // Compares the normalized name with both administrator keys, so "administrador" or "Admin"
        // are rejected as names even though no existing role is passed in.
        if (normal == ClaveAdministrador
            || normal == ClaveAdministradorLegado)
            return $"El nombre «{escrito}» está reservado para el puesto Administrador.";

        foreach (var otro in otros)
        {
            // A match on either the other role's name or its key counts as a duplicate, so a new
            // name cannot take over an existing key such as MESERO; an empty key is skipped so it
            // never matches.
            if (Normalizar(otro.Nombre) != normal
                && (string.IsNullOrWhiteSpace(otro.Clave) || Normalizar(otro.Clave) != normal)) continue;
            // The message shows the existing role's trimmed name, or falls back to the typed name
            // when the other role has no name and matched only by its key.
            var existente = string.IsNullOrWhiteSpace(otro.Nombre)
                ? escrito
                : otro.Nombre.Trim();
            return $"Ya existe un puesto llamado «{existente}».";
        }
        return null;
    }

    /// <summary>El puesto Administrador no se renombra.</summary>
    public static string? ProblemaRenombrar(string clave) =>
        EsAdministrador(clave) ? "El puesto Administrador no se modifica." : null;

    /// <summary>Los puestos Administrador y Mesero no se desactivan.</summary>
    public static string? ProblemaDesactivar(string clave)
    {
        if (EsAdministrador(clave))
            return "El puesto Administrador no se desactiva.";
        if (EsMesero(clave))
            return "El puesto Mesero no se desactiva: el módulo de restaurante lo asigna a cada mesero.";
        return null;
    }

    /// <summary>Un puesto con usuarios <b>no se elimina</b>; los puestos Administrador y Mesero
    /// tampoco. Con <paramref name="usuariosAsignados"/> en cero el borrado procede.</summary>
    public static string? ProblemaEliminar(string clave, int usuariosAsignados)
    {
        // The protected-role checks come before the user count, so the administrator and waiter
        // roles are refused even when they have no users.
        if (EsAdministrador(clave))
            return "El puesto Administrador no se elimina.";
        if (EsMesero(clave))
            return "El puesto Mesero no se elimina: el módulo de restaurante lo asigna a cada mesero.";
        // One user and several users get separate messages for singular and plural wording; zero
        // or a negative count falls through and allows the deletion.
        if (usuariosAsignados == 1)
            return "No es posible eliminar el puesto: tiene un usuario asignado. Puede desactivarse para que deje de ofrecerse.";
        if (usuariosAsignados > 1)
            return $"No es posible eliminar el puesto: tiene {usuariosAsignados} usuarios asignados. Puede desactivarse para que deje de ofrecerse.";
        return null;
    }

    /// <summary>¿Hay algún acceso a módulo entre los permisos?</summary>
    public static bool TieneAccesoAModulo(IEnumerable<string> permisos) =>
        permisos.Any(p => p.StartsWith(PrefijoModulo, StringComparison.OrdinalIgnoreCase));

    /// <summary>El puesto debe conservar al menos un acceso a módulo.</summary>
    public static string? ProblemaPermisos(string nombrePuesto, IEnumerable<string> resultantes)
    {
        // The module-access check matches the prefix while ignoring case; an empty permission list
        // fails it and produces the message.
        if (TieneAccesoAModulo(resultantes)) return null;
        // The area name is looked up by the key "ACCESO" so the message uses the same label the
        // screen shows.
        var area = AreasPermiso.Buscar("ACCESO").Nombre;
        return $"El puesto «{nombrePuesto}» quedaría sin acceso a ningún módulo. Marque al menos uno en el área «{area}» antes de guardar.";
    }

    /// <summary>Un puesto sin ningún acceso a módulo no se activa, porque quien lo tuviera no
    /// podría entrar al sistema. El Administrador queda exento.</summary>
    public static string? ProblemaActivar(string clave, IEnumerable<string> permisos) =>
        EsAdministrador(clave) || TieneAccesoAModulo(permisos) ? null
            : "El puesto no tiene acceso a ningún módulo: quien lo tuviera no podría entrar al sistema. Marque al menos un acceso en «" +
              AreasPermiso.Buscar("ACCESO").Nombre + "», guarde y vuelva a activarlo.";

    /// <summary>Lo único que <see cref="ProblemaNombre"/> necesita de cada puesto existente:
    /// su nombre y su clave.</summary>
    public sealed record Otro(string Nombre, string Clave);
}
