namespace IxriZo.Core.Estadisticas;

/// <summary>
/// Una meta ya resuelta: el estado en que quedo la busqueda, el monto y el motivo.
/// </summary>
public sealed record MetaResuelta(
    EstadoMeta Estado,
    decimal Monto,
    string Motivo)
{
    /// <summary>Atajo lógico: el estado es <see cref="EstadoMeta.Hay"/>.</summary>
    public bool Hay => Estado == EstadoMeta.Hay;
}
