namespace IxriZo.Core.Lavanderia;

/// <summary>Por qué se cobra un servicio de lavandería (se guarda como número).</summary>
public enum ModoCobro
{
    /// <summary>Por kilo.</summary>
    PorPeso = 1,
    /// <summary>Por pieza.</summary>
    PorPieza = 2,
    /// <summary>Por metro cuadrado.</summary>
    PorArea = 3,
}
