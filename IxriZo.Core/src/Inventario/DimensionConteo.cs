namespace IxriZo.Core.Inventario;

/// <summary>En qué unidad se captura el conteo.</summary>
public enum DimensionConteo
{
    /// <summary>La unidad base del artículo.</summary>
    Base,
    /// <summary>La unidad auxiliar (se convierte con su factor).</summary>
    Auxiliar,
}
