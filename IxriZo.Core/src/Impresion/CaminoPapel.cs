namespace IxriZo.Core.Impresion;

/// <summary>Por dónde sale el papel: dibujado por el controlador o como texto.</summary>
public enum CaminoPapel
{
    Grafico,
    Texto,
}
