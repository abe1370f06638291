using System.Collections.Generic;
using IxriZo.Core.Contabilidad;

namespace IxriZo.Contabilidad;

/// <summary>
/// P&L por centro. <see cref="Diferencia"/> = diferencia entre la suma de los
/// centros y <see cref="Total"/>; <see cref="Motivo"/> si no es null, explica
/// por qué no se pudo partir el estado por centro.
/// </summary>
public sealed record ResultadosPorCentro(IReadOnlyList<(int? CentroId, string Nombre, EstadoResultados Resultado)> Centros,
                                         EstadoResultados Total, decimal Diferencia, string Motivo);
