namespace IxriZo.Core.Inventario;

/// <summary>Qué cantidad del conteo se captura.</summary>
public enum MagnitudCaptura
{
    /// <summary>La cantidad en la unidad base.</summary>
    Base,
    /// <summary>La cantidad en la unidad auxiliar.</summary>
    Auxiliar,
}
