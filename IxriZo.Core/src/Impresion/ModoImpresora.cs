namespace IxriZo.Core.Impresion;

/// <summary>Cómo se le habla a la impresora.</summary>
public enum ModoImpresora
{
    Windows,
    Texto,
    Opos,
}
