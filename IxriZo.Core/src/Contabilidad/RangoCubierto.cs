using System;

namespace IxriZo.Core.Contabilidad;

/// <summary>
/// Rango de fechas ya cubierto por una póliza: otro rango que lo traslape calcularía sobre los mismos
/// documentos y emitiría dos pólizas por ellos. </summary>
public readonly record struct RangoCubierto(DateTime Desde, DateTime Hasta, int IdPoliza, string Folio)
{
    /// <summary>
    /// Both ends are inclusive and compared by date only, so any time on the day given in Hasta
    /// still falls inside.
    /// </summary>
    public bool Contiene(DateTime dia) => dia.Date >= Desde.Date && dia.Date <= Hasta.Date;
}
