namespace IxriZo.Core.Documentos;

/// <summary>Cómo mueve mercancía un tipo de documento.</summary>
public enum AlmacenDocumento
{
    /// <summary>No mueve mercancía.</summary>
    No_afecta,
    Traspaso,
    Produccion,
    Conteo,
}
