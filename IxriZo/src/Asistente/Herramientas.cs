namespace IxriZo.Asistente;

/// <summary>
/// Descripción de una acción del catálogo blanco.
/// </summary>
public sealed class AccionAsistente
{
    /// <summary>
    /// The property defaults to empty rather than null, so name comparisons never hit null.
    /// </summary>
    public string Nombre { get; init; } = "";
    public string Descripcion { get; init; } = "";
    public List<ParametroHerramienta> Parametros { get; init; } = new();
}

/// <summary>Catálogo blanco de acciones del asistente.</summary>
public static class CatalogoAcciones
{
    /// <summary>
    /// Whitelist: Buscar rejects any action name not listed here.
    /// </summary>
    public static readonly List<AccionAsistente> Acciones = new()
    {
        new AccionAsistente
        {
            // Lookups match this name ignoring case, so "abrirmodulo" finds it. Two entries
            // differing only by case would make the second unreachable.
            Nombre = "AbrirModulo",
            Descripcion = "Abre/navega a una pantalla del sistema (ej: Punto de Venta, Clientes, Artículos, Cuentas por cobrar, Caducidades, Ofertas, Facturación, Inventario).",
            Parametros = new List<ParametroHerramienta>
            {
                new ParametroHerramienta { Nombre = "modulo", Tipo = "texto", Requerido = true, Descripcion = "Nombre de la pantalla tal como aparece en el menú" },
            },
        },
        new AccionAsistente
        {
            Nombre = "ExportarResultado",
            Descripcion = "Exporta a un archivo (CSV, abre en Excel) la tabla de la ÚLTIMA consulta mostrada.",
            Parametros = new List<ParametroHerramienta>(),
        },
    };

    /// <summary>Devuelve la acción por nombre, o null si no está en el catálogo.</summary>
    public static AccionAsistente? Buscar(string nombre)
        => Acciones.FirstOrDefault(a => string.Equals(a.Nombre, nombre, StringComparison.OrdinalIgnoreCase));
}
