namespace IxriZo.Core.Impresion;

/// <summary>Cómo se convierte un reporte de rollo antes de imprimirlo.</summary>
public enum ConversionReporte
{
    Ninguna,
    TextoCrudo,
    TextoPorOpos,
}
