namespace IxriZo.Core.Datos;

/// <summary>
/// El resultado de ejecutar un script por lotes: los aplicados, los omitidos porque ya estaban, los
/// que fallaron, los que no llegaron a ejecutarse y, si la corrida se detuvo, por qué.
/// </summary>
public sealed record ResultadoLotes(
    int Ejecutados,
    int Omitidos,
    IReadOnlyList<FalloLote> Fallidos,
    int NoEjecutados,
    string? MotivoDetencion)
{
    /// <summary>Todos los lotes se aplicaron o ya estaban.</summary>
    public bool Completo => Fallidos.Count == 0 && NoEjecutados == 0 && MotivoDetencion == null;
}
