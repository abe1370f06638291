namespace IxriZo.Core.Etiquetas;

/// <summary>Simbología del código de barras (en el orden del combo del diseñador).</summary>
public enum EtiquetaSimbologia
{
    /// <summary>EAN-13 si el contenido lo permite; si no, Code 128.</summary>
    Auto,
    EAN13,
    Code128,
    QR,
}
