namespace IxriZo.Impresion;

/// <summary>
/// Cómo terminó la impresión de un documento en texto.
/// </summary>
public enum ResultadoTexto
{
    Impreso,
    Cancelado,
    Fallo,
}
