using System.Windows.Forms;

namespace IxriZo.Edicion;

/// <summary>
/// Lo que un formulario de catálogo da para navegar entre sus registros, guardarlos y eliminarlos.
/// </summary>
public sealed class CatalogoCrudOpciones
{
    public CatalogoCrudService? Servicio { get; init; }
    /// <summary>
    /// Both receive the current id, or null, and return the neighbouring id, or null when there is
    /// none.
    /// </summary>
    public Func<int?, int?>? Anterior { get; init; }
    public Func<int?, int?>? Siguiente { get; init; }

    /// <summary>Quita el registro.</summary>
    public Func<int, bool>? Eliminar { get; init; }

    /// <summary>Cuántos registros tiene el catálogo.</summary>
    public Func<int>? Total { get; init; }

    /// <summary>
    /// IdActual, Guardar and Ir are required; the other members may be left unset.
    /// </summary>
    public required Func<int?> IdActual { get; init; }
    public required Func<bool> Guardar { get; init; }
    public required Action<int?> Ir { get; init; }

    /// <summary>
    /// When left null, the caller decides on its own whether there are pending changes.
    /// </summary>
    public Func<bool>? HayCambios { get; init; }

    /// <summary>Catálogo de solo consulta.</summary>
    public bool SoloConsulta { get; set; }

    public string Tabla { get; init; }

    /// <summary>
    /// Controls that move between records.
    /// </summary>
    public Control[] Navegan { get; init; }

    /// <summary>Qué escribir al guardado.</summary>
    public Func<string>? DescripcionGuardado { get; init; }

    /// <summary>
    /// Left null when the form does not supply it.
    /// </summary>
    public Func<bool>? EntregaAlGuardar { get; init; }

    public Func<bool>? PuedeEliminar { get; init; }
}
