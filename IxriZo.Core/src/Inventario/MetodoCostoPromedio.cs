namespace IxriZo.Core.Inventario;

/// <summary>Cómo se recalcula el costo promedio al entrar mercancía.</summary>
public enum MetodoCostoPromedio
{
    /// <summary>Ponderado por las existencias.</summary>
    Ponderado,
    /// <summary>Media simple de los costos.</summary>
    Simple,
}
