namespace IxriZo.Core.Impresion;

/// <summary>Qué marca de agua lleva el papel.</summary>
public enum TipoMarcaAgua
{
    Ninguna,
    Texto,
    Logo,
}
