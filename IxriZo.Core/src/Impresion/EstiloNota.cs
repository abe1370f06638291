namespace IxriZo.Core.Impresion;

/// <summary>Cómo se imprime una nota del papel.</summary>
public enum EstiloNota
{
    Normal,
    Alerta,
    Tenue,
    /// <summary>Un punto más grande, en negritas y centrada; en el rollo, entre dos líneas.</summary>
    Grande,
}
