namespace IxriZo.Core.Reportes;

/// <summary>
/// <para>
/// DEC_00317 — Un dato del encabezado, y qué tan presentable es.
/// </para>
/// </summary>
public sealed class CampoDocumento
{
    /// <summary>¿Se muestra el campo?</summary>
    public bool Visible { get; init; } = true;

    /// <summary>
    /// The order of columnas is the order of the candidates. Etiqueta and the array are stored as
    /// given.
    /// </summary>
    public CampoDocumento(string etiqueta, params string[] columnas)
    {
        Etiqueta = etiqueta;
        Columnas = columnas;
    }

    /// <summary>Título visible.</summary>
    public string Etiqueta { get; }

    /// <summary>
    /// Columnas candidatas del DataTable de la fachada.
    /// </summary>
    public IReadOnlyList<string> Columnas { get; }

    /// <summary>
    /// Qué forma de presentación se le da.
    /// </summary>
    public FormatoValor Formato { get; init; }

    /// <summary>
    /// DEC_00320 — ¿cuenta entre los campos sumables?
    /// </summary>
    public bool SeSuma { get; init; }

    /// <summary>
    /// DEC_00341 — ¿se omite el campo cuando el valor es cero?
    /// </summary>
    public bool OcultarSiCero { get; init; }

    /// <summary>
    /// DEC_00338 — Columna de la <em>hora</em> que va emparejada con
    /// la fecha de <see cref="Columnas"/>.
    /// </summary>
    public string? ColHora { get; init; }

    /// <summary>
    /// DEC_00321 — Columna a sumar en los <em>rangos</em>.
    /// </summary>
    public string? SumarColumna { get; init; }
}
