namespace IxriZo.Core.Restaurante;

/// <summary>Cómo se captura el comensal de cada platillo.</summary>
public enum ModoComensal
{
    /// <summary>No se captura.</summary>
    Apagado,
    /// <summary>Con el selector de lugar.</summary>
    Selector,
    /// <summary>Se pregunta al capturar.</summary>
    Preguntar,
}
