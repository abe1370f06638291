namespace IxriZo.Impresion;

/// <summary>
/// Opciones de impresión que admite un documento (se combinan como banderas).
/// </summary>
[System.Flags]
public enum OpcionDocumento
{
    Logo = 1,
    Cliente = 2,
    Entrega = 4,
    Compacto = 8,
    FolioBarras = 16,
    InsumosPorProducto = 32,
    Reimpresion = 64,
    Estado = 128,
    Leyendas = 256,
    CopiasEtiquetas = 512,
    Previa = 1024,
    LineasFinales = 2048,
    Envio = 4096,
    ImporteLetra = 8192,
    QrTracker = 16384,
    QrAutofactura = 32768,
}
