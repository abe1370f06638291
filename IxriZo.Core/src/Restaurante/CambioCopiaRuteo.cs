using System.Collections.Generic;

namespace IxriZo.Core.Restaurante;

/// <summary>
/// Un renglón concreto que cambia con la copia: qué se copia, a qué caja de
/// cobro, sobre qué elemento, y el estado de ANTES y de DESPUÉS. Sin el estado
/// anterior, la ventana de deshacer no tiene a qué volver; por eso se guardan
/// los dos. Sólo guarda identificadores, no nombres.
/// </summary>
public sealed record CambioCopiaRuteo(QueSeCopia Que, int IdCaja, int IdElemento,
    IReadOnlyList<int> Antes, IReadOnlyList<int> Despues)
{
    /// <summary>El destino tenía algo y el plan no le deja nada en esta
    /// caja.</summary>
    public bool QuitaLoPropio => Antes.Count > 0 && Despues.Count == 0;
}
