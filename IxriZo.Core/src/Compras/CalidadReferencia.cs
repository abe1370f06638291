namespace IxriZo.Core.Compras;

/// <summary>Qué tan útil es el texto capturado como referencia de un documento.</summary>
public enum CalidadReferencia
{
    /// <summary>No se capturó nada.</summary>
    Vacia,
    /// <summary>Texto de relleno que no identifica nada.</summary>
    Relleno,
    /// <summary>Identifica un documento real.</summary>
    Buena,
}
