namespace IxriZo.Trazabilidad;

/// <summary>
/// Tipo de control de trazabilidad de un artículo.
/// </summary>
public enum TipoControlTrazabilidad
{
    /// <summary>
    /// Values are explicit; keep them fixed wherever they are stored as numbers.
    /// </summary>
    Ninguno    = 0,
    Lote       = 1,
    Caducidad  = 2,
    Serie      = 3,
}
