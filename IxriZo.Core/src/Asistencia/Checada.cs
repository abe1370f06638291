using System;

namespace IxriZo.Core.Asistencia;

/// <summary>
/// Una checada de reloj: su identificador, el número del checador y el instante.
/// </summary>
public sealed record Checada(long IdChecada, string NumeroChecador, DateTime FechaHora);
