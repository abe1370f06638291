namespace IxriZo.Fiscal;

/// <summary>
/// Resultado de revisar la firma de una cuenta contra el SAT, en la misma bandeja de
/// siempre: Ok, Advertencia o Error (ver <see cref="NivelCsd"/>).
///
/// Se devuelven TODOS los hallazgos, no uno solo: el revisor se queda pegado al primero
/// que encuentra, y el síntoma es que arregla un problema, vuelve a correr y le aparece
/// el segundo.
/// </summary>
public sealed record HallazgoCsd(NivelCsd Nivel, string Que, string Detalle);
