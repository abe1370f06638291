using System.Collections.Generic;

namespace IxriZo.Core.Contabilidad;

/// <summary>
/// El movimiento contable de una venta que salió de traspaso: sus partidas o, si no hay nada que
/// asentar, el motivo.
/// </summary>
public sealed record PlanPolizaTraspaso(IReadOnlyList<PartidaIngreso> Partidas, string Motivo, bool NadaQueAsentar = false)
{
    /// <summary>Hay algo que asentar: con partidas y sin motivo.</summary>
    public bool Emite => Partidas.Count > 0 && Motivo.Length == 0;
}
