namespace IxriZo.Lavanderia;

/// <summary>Lo que el cajero decide cobrar al recibir la orden.</summary>
public enum CobroInicial
{
    /// <summary>No cobra nada por ahora.</summary>
    Nada,
    /// <summary>Cobra la orden completa.</summary>
    Todo,
    /// <summary>Deja un anticipo menor al total.</summary>
    Anticipo,
}
