namespace IxriZo.Core.Asistencia;

/// <summary>
/// Momento de referencia que SOBREVIVIÓ la depuración: es el que cuenta como
/// entrada, comida o salida del día. Trae la checada o el ajuste del que proviene.
/// </summary>
public sealed record MarcaDepurada(
    DateTime FechaHora,
    long? IdChecada,
    int? IdAjuste);
