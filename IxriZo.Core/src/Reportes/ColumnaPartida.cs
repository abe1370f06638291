namespace IxriZo.Core.Reportes;

/// <summary>
/// <para>
/// DEC_00336 — Una columna del listado: cómo se localiza, cómo se
/// llama y si se quita de una vez.
/// </para>
/// </summary>
public sealed class ColumnaPartida
{
    /// <summary>La columna de la fachada.</summary>
    public string Columna { get; init; } = string.Empty;

    /// <summary>Encabezado visible.</summary>
    public string Titulo { get; init; } = string.Empty;

    /// <summary>
    /// Defaults to -1 when no order is set.
    /// </summary>
    public int Orden { get; init; } = -1;

    /// <summary>
    /// Defaults to false, unlike CampoDocumento.Visible, which defaults to true.
    /// </summary>
    public bool Visible { get; init; }

    /// <summary>Sigue entrando en el total del ticket.</summary>
    public bool SeSuma { get; init; }

    /// <summary>Se quita del listado.</summary>
    public bool Quitar { get; init; }

    /// <summary>
    /// Aparece en el panel de «qué columnas mostrar» (DEC_00323).
    /// </summary>
    public bool EnSelector { get; init; }

    /// <summary>
    /// DEC_00361 — ¿se oculta cuando el valor es cero?
    /// </summary>
    public bool OcultarSiCero { get; init; }

    /// <summary>
    /// DEC_00343 — columnas alternas, en orden de preferencia hasta que una
    /// llegue con dato.
    /// </summary>
    public IReadOnlyList<string> Respaldo { get; init; } = Array.Empty<string>();
}
