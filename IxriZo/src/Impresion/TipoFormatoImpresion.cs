namespace IxriZo.Impresion;

/// <summary>
/// Papel en que sale un documento impreso.
/// </summary>
public enum TipoFormatoImpresion
{
    Termico80,
    Termico58,
    Carta,
    MediaCarta,
    PropuestaEconomica,
}
