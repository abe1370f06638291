namespace IxriZo.Core.Impresion;

/// <summary>Qué tan marcada se imprime la marca de agua.</summary>
public enum IntensidadMarcaAgua
{
    Tenue,
    Media,
    Marcada,
}
