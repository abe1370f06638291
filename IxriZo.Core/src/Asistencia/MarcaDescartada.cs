namespace IxriZo.Core.Asistencia;

/// <summary>
/// Marca que NO alimenta el cálculo: un duplicado o un ruido en los minutos de
/// gracia. Se conserva etiquetada con el motivo por el que se ignoró.
/// </summary>
public sealed record MarcaDescartada(
    DateTime FechaHora,
    long? IdChecada,
    int? IdAjuste,
    string Motivo);
