namespace IxriZo.Core.Ventas;

/// <summary>
/// Qué hacer con la captura y el plan de campos de la franja que se muestran.
/// </summary>
/// <remarks>
/// La lista de campos va de sólo lectura.
/// </remarks>
public sealed record PlanCaptura(
	DestinoCaptura Destino,
	IReadOnlyList<CampoFranja> Campos,
	string Motivo);
