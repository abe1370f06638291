namespace IxriZo.Core.Inventario;

/// <summary>Cómo cuadran los metros de los rollos capturados con lo esperado.</summary>
public enum VeredictoCaptura
{
    Cuadra,
    /// <summary>Faltan metros.</summary>
    Falta,
    /// <summary>Sobran metros.</summary>
    Sobra,
    /// <summary>No hay cantidad esperada con qué comparar.</summary>
    SinReferencia,
    /// <summary>La captura no es válida.</summary>
    Rechazada,
}
