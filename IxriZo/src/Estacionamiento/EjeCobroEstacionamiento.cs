namespace IxriZo.Estacionamiento;

/// <summary>Por qué rubro agrupa la gráfica de cobrado del panel de estacionamiento.</summary>
public enum EjeCobroEstacionamiento
{
    /// <summary>Por día de salida.</summary>
    Dia,
    /// <summary>Por hora de salida.</summary>
    Hora,
    /// <summary>Por cajero que cobró.</summary>
    Cajero,
    /// <summary>Por tarifa.</summary>
    Tarifa,
}
