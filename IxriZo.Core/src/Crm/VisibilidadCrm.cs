using System.Text.RegularExpressions;

namespace IxriZo.Core.Crm;

/// <summary>
/// Regla de visibilidad por vendedor, en una sola clase (sin duplicarla por módulo).
///
/// El corte es por <c>IdVendedor</c>. “Ver todos” es permiso explícito asignable a varios
/// usuarios sin ser admin.
/// </summary>
public static class VisibilidadCrm
{
    /// <summary>True si el usuario puede ver el registro dado.</summary>
    /// <param name="idVendedorDelRegistro">Vendedor propietario del registro (prospecto/cotización).</param>
    /// <param name="idVendedorDelUsuario">Vendedor vinculado a la sesión; <c>null</c> si no tiene.</param>
    /// <param name="verTodos">Permiso "Ver todos"; sin él solo se ve lo del propio vendedor.</param>
    /// <remarks>
    /// Un usuario sin vendedor vinculado no ve nada propio, en vez de exponer todo.
    /// </remarks>
    public static bool PuedeVer(int? idVendedorDelRegistro, int? idVendedorDelUsuario, bool verTodos)
    {
        if (verTodos) return true;
        // Null or non-positive vendor ids mean no link, which shows nothing rather than
        // everything.
        if (idVendedorDelUsuario is null || idVendedorDelUsuario.Value <= 0) return false;
        return idVendedorDelRegistro == idVendedorDelUsuario.Value;
    }

    /// <summary>
    /// Fragmento SQL que se concatena en el <c>WHERE</c> o <c>JOIN</c> del listado para filtrar
    /// por vendedor en el servidor.
    /// </summary>
    /// <param name="columnaVendedor">Columna/alias del vendedor del registro (ej. <c>"C.VendedorId"</c>).</param>
    /// <param name="idVendedorDelUsuario">Vendedor de la sesión; sin él y sin "Ver todos" → sin filas.</param>
    /// <param name="verTodos">Permiso "Ver todos".</param>
    public static string CondicionSql(string columnaVendedor, int? idVendedorDelUsuario, bool verTodos)
    {
        // Se valida que la columna sea un identificador simple para no abrir inyección
        // si alguien la compone con input.
        if (!Regex.IsMatch(columnaVendedor ?? string.Empty, @"^[A-Za-z_][A-Za-z0-9_]*(\.[A-Za-z_][A-Za-z0-9_]*)?$"))
            throw new ArgumentException("Columna de vendedor inválida: " + columnaVendedor, nameof(columnaVendedor));

        // Empty string means no extra filter; callers append the result directly, so every
        // non-empty result starts with " AND ".
        if (verTodos) return string.Empty;
        // Sin vendedor vinculado solo "Ver todos" tiene sentido: no se le muestra nada propio.
        if (idVendedorDelUsuario is null || idVendedorDelUsuario.Value <= 0) return " AND 1=0";

        // The id is an int formatted with invariant culture, so only digits and a possible sign
        // enter the SQL text.
        return " AND " + columnaVendedor + " = " + idVendedorDelUsuario.Value
            .ToString(System.Globalization.CultureInfo.InvariantCulture);
    }
}
