using IxriZo.Core.Contabilidad;

namespace IxriZo.Contabilidad;

/// <summary>
/// Resultado de leer los documentos de la DIOT: compras, devoluciones,
/// descartes, avisos y cuántos documentos son de otra razón social.
/// </summary>
public sealed record LecturaDiot(
	IReadOnlyList<CompraDiot> Documentos,
	IReadOnlyList<DevolucionDiot> Devoluciones,
	IReadOnlyList<DescarteDiot> Descartes,
	IReadOnlyList<string> Avisos,
	int DeOtraRazonSocial = 0);
