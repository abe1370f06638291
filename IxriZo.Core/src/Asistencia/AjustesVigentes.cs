namespace IxriZo.Core.Asistencia;

/// <summary>
/// Qué dice vigente la bitácora de ajustes: lo que se agregó, lo que se anuló y los
/// comentarios de cada día. <paramref name="Observaciones"/>
/// lleva lo que el ajuste mismo dice pero dejó sin resolver: una checada a agregar sin fecha y hora, una a
/// anular que no dice cuál, una a anular que no es de este empleado, y un
/// Revertir que no encontró a qué deshacer.
/// </summary>
/// <remarks>
/// <see cref="MotivosAnulacion"/>: por cada checada anulada, el motivo con que se anuló. Está
/// aparte de los sets (y con un valor por defecto) para no mover los constructores que ya estaban escritos.
/// </remarks>
public sealed record AjustesVigentes(
    IReadOnlyList<Ajuste> Agregadas,
    IReadOnlySet<long> Anuladas,
    IReadOnlyDictionary<DateOnly, Ajuste> Justificaciones,
    IReadOnlyDictionary<DateOnly, Ajuste> Autorizaciones,
    IReadOnlyList<string> Observaciones)
{
    /// <summary>
    /// A record constructed without MotivosAnulacion shares one empty dictionary, so Depurar
    /// reports "sin motivo registrado" for every annulled checada.
    /// </summary>
    public IReadOnlyDictionary<long, string> MotivosAnulacion { get; init; } = SinMotivos;
    private static readonly IReadOnlyDictionary<long, string> SinMotivos = new Dictionary<long, string>();
}
