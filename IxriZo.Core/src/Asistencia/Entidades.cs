using System;
using System.Collections.Generic;

namespace IxriZo.Core.Asistencia;

/// <summary>
/// Un día dentro de la plantilla de horario: hora de entrada, hora de salida y
/// minutos de comida.
/// </summary>
public sealed record HorarioDia(
    DayOfWeek Dia,
    TimeOnly Entrada,
    TimeOnly Salida,
    int MinutosComida);

/// <summary>Plantilla de horario con sus días.</summary>
public sealed record Horario(
    int IdHorario,
    string Nombre,
    IReadOnlyList<HorarioDia> Dias);

/// <summary>
/// Un ajuste de asistencia. IdChecadaAnulada indica la checada que anula;
/// IdAjusteRevertido indica el ajuste previo que revierte.
/// </summary>
public sealed record Ajuste(
    int IdAjuste,
    TipoAjuste Tipo,
    DateOnly Fecha,
    string Motivo,
    DateTime? FechaHora = null,
    long? IdChecadaAnulada = null,
    int? IdAjusteRevertido = null,
    TipoJustificacion? Justificacion = null,
    decimal? Horas = null,
    DateTime? FechaRegistro = null);
