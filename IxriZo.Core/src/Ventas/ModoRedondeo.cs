namespace IxriZo.Core.Ventas;

/// <summary>Hacia dónde se redondea un importe al múltiplo del paso.</summary>
public enum ModoRedondeo
{
    /// <summary>Al múltiplo más cercano.</summary>
    Cercano,
    /// <summary>Siempre hacia abajo.</summary>
    Abajo,
    /// <summary>Siempre hacia arriba.</summary>
    Arriba,
}
