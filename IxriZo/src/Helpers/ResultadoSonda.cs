namespace IxriZo.Helpers;

/// <summary>
/// Resultado de un sondeo del esquema: el estado de la tabla y, si el sondeo
/// no pudo terminar, el error.
/// </summary>
internal readonly record struct ResultadoSonda(EstadoEsquema Estado, System.Exception? Error)
{
    /// <summary>True SOLO cuando se confirmó que la tabla existe.</summary>
    public bool Disponible => Estado == EstadoEsquema.Disponible;

    /// <summary>
    /// Shared instances with no error, for probes that finished and confirmed presence or absence.
    /// </summary>
    public static ResultadoSonda Si { get; } = new(EstadoEsquema.Disponible, null);
    public static ResultadoSonda No { get; } = new(EstadoEsquema.Falta, null);
}
