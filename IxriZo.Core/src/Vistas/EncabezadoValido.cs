using System;
using System.Collections.Generic;
using System.Linq;

using IxriZo.Core.Datos;

namespace IxriZo.Core.Vistas;

/// <summary>
/// Regla del encabezado visible de una columna.
/// </summary>
public static class EncabezadoValido
{
    public const int Maximo = 100;

    /// <summary>
    /// Normaliza y valida.
    /// </summary>
    public static (bool valido, string normalizado, string? motivo) Normalizar(string? texto)
    {
        string limpio = (texto ?? string.Empty).Trim();
        // Trimming happens before every check, so surrounding spaces neither count toward the
        // length limit nor count as content.
        if (limpio.Length == 0)
        {
            // Vacío es "sin etiqueta": el renglón vuelve a mostrar el nombre original.
            return (true, string.Empty, null);
        }

        // Only CR and LF are rejected; tabs and other control characters pass.
        if (limpio.IndexOf('\n') >= 0 || limpio.IndexOf('\r') >= 0)
        {
            return (false, limpio, "El encabezado no puede llevar saltos de línea.");
        }

        // Length is counted in UTF-16 code units, so characters outside the basic plane count as
        // two toward the 100 limit.
        if (limpio.Length > Maximo)
        {
            return (false, limpio, $"El encabezado no puede pasar de {Maximo} caracteres.");
        }

        return (true, limpio, null);
    }
}

public static class NombreVistaNueva
{
    public const int Maximo = 200;

    /// <summary>
    /// Rechaza un nombre vacío, demasiado largo o repetido en el grupo; la comparación se hace con el texto normalizado.
    /// </summary>
    public static (bool valido, string normalizado, string? motivo) Validar(string? nombre, string grupo,
        IEnumerable<string> nombresDelGrupo)
    {
        string limpio = (nombre ?? string.Empty).Trim();
        if (limpio.Length == 0)
        {
            return (false, limpio, "Escriba un nombre para la vista.");
        }

        if (limpio.Length > Maximo)
        {
            return (false, limpio, $"El nombre no puede pasar de {Maximo} caracteres.");
        }

        // Duplicates are detected on the normalized key, so names that differ only in what
        // TextoBusqueda.Normalizar removes collide; the message quotes the stored name as it is.
        string clave = TextoBusqueda.Normalizar(limpio);
        // Null entries in the group are treated as empty names and never match, because an empty
        // new name was already rejected.
        string? existente = (nombresDelGrupo ?? Enumerable.Empty<string>())
            .FirstOrDefault(n => TextoBusqueda.Normalizar((n ?? string.Empty).Trim()) == clave);
        if (existente != null)
        {
            return (false, limpio, $"Ya existe una vista llamada «{existente}» en el grupo {grupo}. Escriba otro nombre.");
        }

        return (true, limpio, null);
    }
}

/// <summary>
/// De dónde salen los valores de cada columna al clonar un renglón de menú: las copiadas del renglón origen y las propias
/// del renglón nuevo, siempre limitadas a las columnas que existen.
/// </summary>
public static class PlanRenglonMenu
{
    /// <summary>
    /// Columnas que se copian del renglón origen (existan o no: <see cref="Columnas"/> filtra).
    /// </summary>
    private static readonly string[] Copiadas =
    {
        "modulo", "subgrupo", "permiso", "nombre_vista", "tabla_origen", "tipo_consulta",
        "formulario_consulta", "formulario_edicion", "orden_modulo", "consulta_sql",
        "es_libre", "filtra_tienda", "filtros_fijos", "controles_ui", "icono",
    };

    /// <summary>Valores propios del renglón nuevo.</summary>
    private static readonly (string columna, string valorSql)[] Propias =
    {
        ("nombre_item", "@Nombre"),
        ("activo", "1"),
        ("usuario_asignado", "NULL"),
        ("creada_por", "@IdUsuario"),
        ("orden_item", "ISNULL(orden_item, 0) + 1"),
        ("clave", "@Clave"),
    };

    /// <summary>
    /// Para <c>creada_por</c> cuando existe <c>es_libre</c>: un renglón libre sin dueño sigue sin dueño; en otro caso queda
    /// <c>@IdUsuario</c>.
    /// </summary>
    private const string CreadaPorDeLibre =
        "CASE WHEN ISNULL(es_libre, 0) = 1 AND creada_por IS NULL THEN NULL ELSE @IdUsuario END";

    /// <summary>
    /// Las columnas copiadas que existen, cada una con su propio valor, seguidas de las propias que existen con el suyo.
    /// </summary>
    public static IReadOnlyList<(string columna, string valorSql)> Columnas(
        IReadOnlyCollection<string> columnasQueExisten)
    {
        // Column names are matched case-insensitively, so "Es_Libre" counts as es_libre.
        HashSet<string> hay = new HashSet<string>(columnasQueExisten ?? Array.Empty<string>(),
            StringComparer.OrdinalIgnoreCase);
        // Copied columns come first and own values after, in array order; the caller must keep the
        // column list and the value list aligned by this order.
        return Copiadas
            .Where(hay.Contains)
            .Select(c => (c, c))
            .Concat(Propias
                .Where(p => hay.Contains(p.columna))
                .Select(p => p.columna == "creada_por" && hay.Contains("es_libre")
                    ? (p.columna, CreadaPorDeLibre)
                    : p))
            .ToList();
    }
}

/// <summary>
/// La precedencia entre layouts y las opciones de restablecer una vista.
/// </summary>
public static class PrecedenciaVista
{
    public enum OrigenLayout { Personal, Todos, Original }

    public enum OpcionRestablecer { QuitarPersonal, RegresarAnteriorParaTodos, RegresarOriginalParaTodos }

    /// <summary>
    /// Qué layout se muestra: la personal manda sobre la de todos, y sin ninguna queda la original.
    /// </summary>
    public static OrigenLayout Elegir(bool hayPersonal, bool hayTodos) =>
        hayPersonal ? OrigenLayout.Personal : hayTodos ? OrigenLayout.Todos : OrigenLayout.Original;

    public static IReadOnlyList<OpcionRestablecer> Opciones(
        bool tienePermiso, bool enLinea, bool hayPersonal, bool hayTodos, bool hayAnterior)
    {
        List<OpcionRestablecer> opciones = new List<OpcionRestablecer>();
        // Removing the personal layout needs no permission or connection, so it is offered even
        // offline.
        if (hayPersonal)
        {
            opciones.Add(OpcionRestablecer.QuitarPersonal);
        }

        // Without permission or offline only the personal option can remain, which may leave the
        // list empty.
        if (!tienePermiso || !enLinea)
        {
            return opciones;
        }

        // La anterior solo si existe; la original siempre.
        if (hayAnterior)
        {
            opciones.Add(OpcionRestablecer.RegresarAnteriorParaTodos);
        }

        opciones.Add(OpcionRestablecer.RegresarOriginalParaTodos);
        return opciones;
    }

    /// <summary>
    /// No se ofrece encima de rejillas propias.
    /// </summary>
    public static bool OfreceVistaNueva(bool tienePermiso, bool enLinea, bool esRejillasPropias, bool menuModerno) =>
        tienePermiso && enLinea && !esRejillasPropias;

    public static bool PreguntarAlCerrar(bool hayPendientes, bool tienePermiso, bool enLinea) =>
        hayPendientes && tienePermiso && enLinea;

    public static bool PreguntarAlRestablecer(IReadOnlyList<OpcionRestablecer> opciones) =>
        opciones != null && opciones.Any(o => o != OpcionRestablecer.QuitarPersonal);
}
